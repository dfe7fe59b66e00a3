// Stand-in for the game's own content, built in code: Commando/Lemurian/Golem bodies and masters, drop pod, display, keyed effects and materials.
using System.Reflection;
using EntityStates;
using EntityStates.SurvivorPod;
using EntityStates.TitanMonster;
using HG.GeneralSerializer;
using KinematicCharacterController;
using R2API;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    internal static class ContentGame
    {
        private static readonly Color Orange = new Color(1f, 0.55f, 0.15f);

        internal static void Build()
        {
            Addressables.Register("RoR2/Base/Common/VFX/matGenericSmoke.mat", RemapMaterial("matGenericSmoke", new Color(0.8f, 0.8f, 0.8f, 0.6f)));
            Addressables.Register("RoR2/Base/Common/VFX/matGenericTrail.mat", RemapMaterial("matGenericTrail", new Color(1f, 1f, 1f, 0.8f)));
            Addressables.Register("RoR2/Base/Common/VFX/matGenericFire.mat", RemapMaterial("matGenericFire", new Color(1f, 0.6f, 0.2f, 1f)));
            Addressables.Register("RoR2/Base/Common/VFX/matLightningLongBlue.mat", RemapMaterial("matLightningLongBlue", new Color(0.3f, 0.6f, 1f, 1f)));
            CharacterModel.energyShieldMaterial = RemapMaterial("matEnergyShield", new Color(0.3f, 0.6f, 1f, 0.8f));
            Addressables.Register("RoR2/Base/Croco/CrocoDisplaySpawnEffect.prefab", CrocoDisplaySpawnEffect());
            Addressables.Register("RoR2/Base/Bandit2/Bandit2SmokeBomb.prefab", SmokeBomb());
            GameObject laser = TitanLaser();
            Addressables.Register("RoR2/Base/Titan/LaserTitan.prefab", laser);
            Addressables.Register("RoR2/Base/Titan/EntityStates.TitanMonster.FireMegaLaser.asset", Configuration(typeof(FireMegaLaser),
                ("laserPrefab", null, laser), ("playAttackSoundString", "Play_titanboss_R_laser_start", null),
                ("playLoopSoundString", "Play_titanboss_R_laser_loop", null), ("stopLoopSoundString", "Stop_titanboss_R_laser_loop", null)));
            Addressables.Register("RoR2/Base/Titan/EntityStates.TitanMonster.ChargeMegaLaser.asset",
                Configuration(typeof(ChargeMegaLaser), ("effectPrefab", null, TitanCharge())));

            GameObject pod = SurvivorPod();
            GameObject dust = Effect("GenericFootstepDust", 0.5f, new Color(0.6f, 0.55f, 0.45f), mesh: false);
            // Commando gets Idle in all four slots here, each with the one-second recharge that
            // Slot gives Idle, so its skills do nothing. The game's Commando fires its pistols and
            // has its own secondary, utility and special attacks.
            GameObject commando = Body("CommandoBody", "COMMANDO_BODY_NAME", "Commando", "mdlCommandoDualies", 110f, 12f, 7f, 0.5f, 1.82f, typeof(Idle));
            CharacterBody commandoBody = commando.GetComponent<CharacterBody>();
            commandoBody.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            commandoBody.bodyColor = Orange;
            commandoBody.preferredPodPrefab = pod;
            commandoBody.portraitIcon = new Texture2D(128, 128) { name = "texCommandoIcon" };
            FootstepHandler footsteps = commando.GetComponent<ModelLocator>().modelTransform.gameObject.AddComponent<FootstepHandler>();
            footsteps.baseFootstepString = "Play_player_footstep";
            footsteps.sprintFootstepOverrideString = "Play_player_footstep_sprint";
            footsteps.enableFootstepDust = true;
            footsteps.footstepDustPrefab = dust;
            Resources.Register("Prefabs/CharacterBodies/CommandoBody", commando);
            BodyCatalog.Register(commando);

            SurvivorDef commandoDef = ScriptableObject.CreateInstance<SurvivorDef>();
            commandoDef.name = commandoDef.cachedName = "Commando";
            commandoDef.bodyPrefab = commando;
            commandoDef.displayPrefab = Model("CommandoDisplay", "CommandoMesh", 1.82f, null);
            commandoDef.displayNameToken = commandoBody.baseNameToken;
            commandoDef.descriptionToken = "COMMANDO_DESCRIPTION";
            commandoDef.primaryColor = Orange;
            commandoDef.desiredSortPosition = 1f;
            SurvivorCatalog.Register(commandoDef);

            EntityStateCatalog.Register(typeof(MonsterMelee));
            // The Lemurian's primary here is the MonsterMelee blast in front of the body. In the
            // game, a Lemurian's primary is a ranged fireball.
            Master("LemurianMaster", Body("LemurianBody", "LEMURIAN_BODY_NAME", "Lemurian", "mdlLemurian", 80f, 11f, 8f, 0.8f, 2f, typeof(MonsterMelee)));
            GameObject golem = Body("GolemBody", "GOLEM_BODY_NAME", "Stone Golem", "mdlGolem", 480f, 20f, 6f, 1.4f, 4.5f, typeof(MonsterMelee));
            golem.GetComponent<CharacterMotor>().mass = 1000f; // stone: a shove moves it a tenth as far as a person
            Master("GolemMaster", golem);
        }

        // A root that stays out of the scene (no messages, not found) until it is instantiated.
        private static GameObject Prefab(string name)
        {
            var root = new GameObject(name);
            EngineLoop.MarkAsset(root);
            return root;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// These textures carry only a name and a size, with no image written into them. The game's
        /// materials load painted textures from its assets.
        /// </summary>
        private static Texture2D Blank(string name, int width, int height) => new Texture2D(width, height) { name = name };

        private static Material RemapMaterial(string name, Color tint)
        {
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = name };
            material.SetTexture("_MainTex", Blank(name + "Main", 64, 64));
            material.SetTexture("_RemapTex", Blank(name + "Ramp", 256, 8));
            material.SetColor("_TintColor", tint);
            return material;
        }

        private static Material StandardMaterial(string name, Color color)
        {
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            material.SetColor("_Color", color);
            material.SetTexture("_MainTex", Blank(name + "Tex", 64, 64));
            material.SetColor("_EmColor", Color.black);
            return material;
        }

        private static ParticleSystem Particles(GameObject parent, string name, Color color, Material material, bool world)
        {
            ParticleSystem particles = Child(parent, name, Vector3.zero).AddComponent<ParticleSystem>();
            var main = particles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            if (world) main.simulationSpace = ParticleSystemSimulationSpace.World;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return particles;
        }

        private static Light AddLight(GameObject parent, string name, Color color, float range, float intensity)
        {
            Light light = Child(parent, name, Vector3.zero).AddComponent<Light>();
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            return light;
        }

        // A short effect: particles and a light, removed after its lifetime like the game's effects.
        private static GameObject Effect(string name, float lifetime, Color color, bool mesh)
        {
            GameObject root = Prefab(name);
            root.AddComponent<EffectComponent>();
            root.AddComponent<DestroyOnTimer>().duration = lifetime;
            Particles(root, "Particles", color, RemapMaterial("mat" + name, color), true);
            if (mesh) Child(root, "Mesh", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = StandardMaterial("mat" + name + "Mesh", color);
            return root;
        }

        // A character model: a skinned mesh over a small skeleton, a hurtbox, and the model components.
        private static GameObject Model(string name, string meshName, float height, GameObject parent)
        {
            GameObject model = parent == null ? Prefab(name) : Child(parent, name, Vector3.zero);
            GameObject pelvis = Child(model, "Pelvis", Vector3.up * height * 0.5f);
            GameObject chest = Child(pelvis, "Chest", Vector3.up * height * 0.25f);
            Child(chest, "Head", Vector3.up * height * 0.18f);
            Child(chest, "HandL", new Vector3(-height * 0.25f, -height * 0.2f, 0f));
            GameObject handR = Child(chest, "HandR", new Vector3(height * 0.25f, -height * 0.2f, 0f));
            Child(handR, "Muzzle", Vector3.forward * 0.3f);
            Child(pelvis, "FootL", new Vector3(-height * 0.1f, -height * 0.5f, 0f));
            Child(pelvis, "FootR", new Vector3(height * 0.1f, -height * 0.5f, 0f));
            // No mesh and no bones are assigned to this renderer, so it draws nothing, unlike the
            // game's models. Bones exist only as empty transforms for the ChildLocator to find.
            SkinnedMeshRenderer mesh = Child(model, meshName, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            mesh.sharedMaterial = StandardMaterial("mat" + name, new Color(0.5f, 0.5f, 0.5f));
            mesh.rootBone = pelvis.transform;
            // This Animator has no controller, so PlayAnimation and PlayCrossfade in the states
            // find no animation states to play. The game's models carry animator controllers.
            model.AddComponent<Animator>();
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = mesh, defaultMaterial = mesh.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On }
            };
            ChildLocator locator = model.AddComponent<ChildLocator>();
            var pairs = new System.Collections.Generic.List<ChildLocator.NameTransformPair>();
            foreach (string bone in new[] { "Pelvis", "Chest", "Head", "HandL", "HandR", "Muzzle", "FootL", "FootR" })
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == bone) pairs.Add(new ChildLocator.NameTransformPair { name = bone, transform = t });
            locator.transformPairs = pairs.ToArray();
            return model;
        }

        // A body: motor, direction, inputs, team, health, skills and state machines, with its model under ModelBase.
        private static GameObject Body(string name, string token, string displayName, string modelName,
            float maxHealth, float damage, float moveSpeed, float radius, float height, System.Type primaryState)
        {
            GameObject root = Prefab(name);
            root.AddComponent<NetworkIdentity>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            root.AddComponent<KinematicCharacterMotor>();
            CharacterBody body = root.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = maxHealth * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = moveSpeed;
            LanguageAPI.Add(token, displayName);
            root.AddComponent<CharacterMotor>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<HealthComponent>();
            body.aimOriginTransform = Child(root, "AimOrigin", Vector3.up * height * 0.3f).transform;

            GameObject modelBase = Child(root, "ModelBase", Vector3.down * height * 0.5f);
            GameObject model = Model(modelName, modelName.Replace("mdl", "") + "Mesh", height, modelBase);
            model.GetComponent<CharacterModel>().body = body;
            root.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            ModelLocator modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelBaseTransform = modelBase.transform;
            modelLocator.modelTransform = model.transform;

            GameObject hurtBoxObject = Child(model, "HurtBox", Vector3.up * height * 0.5f);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = radius;
            hurtCapsule.height = height;
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            EntityStateMachine bodyMachine = Machine(root, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = Machine(root, "Weapon", typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            SetStateOnHurt hurtState = root.AddComponent<SetStateOnHurt>();
            hurtState.targetStateMachine = bodyMachine;
            hurtState.idleStateMachine = new[] { weaponMachine };

            // Only a monster's primary (its melee) is played here; the other slots' skills idle on the Weapon machine.
            SkillLocator skills = root.AddComponent<SkillLocator>();
            string prefix = name.Replace("Body", "");
            skills.primary = Slot(root, prefix, "Primary", primaryState);
            skills.secondary = Slot(root, prefix, "Secondary", typeof(Idle));
            skills.utility = Slot(root, prefix, "Utility", typeof(Idle));
            skills.special = Slot(root, prefix, "Special", typeof(Idle));
            return root;
        }

        private static EntityStateMachine Machine(GameObject root, string customName, System.Type main)
        {
            EntityStateMachine machine = root.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = new SerializableEntityStateType(main);
            machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        private static GenericSkill Slot(GameObject root, string prefix, string slot, System.Type state)
        {
            SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = prefix + slot;
            skill.skillNameToken = (prefix + "_" + slot + "_NAME").ToUpperInvariant();
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = "Weapon";
            skill.baseRechargeInterval = state == typeof(Idle) ? 1f : 1.5f;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = prefix + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
            SkillCatalog.Register(skill);
            SkillCatalog.Register(family);
            GenericSkill generic = root.AddComponent<GenericSkill>();
            generic.skillName = slot;
            SkillFamilyField.SetValue(generic, family);
            return generic;
        }

        private static void Master(string name, GameObject bodyPrefab)
        {
            BodyCatalog.Register(bodyPrefab);
            GameObject root = Prefab(name);
            CharacterMaster master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            // Unlike the game's monster masters, this master gets no AISkillDriver components, so
            // BaseAI has no skill drivers to choose attacks from.
            root.AddComponent<BaseAI>();
            MasterCatalog.Register(root);
        }

        // The drop pod: a seat, a state machine that runs the descent, the pod's mesh, light and thrusters.
        private static GameObject SurvivorPod()
        {
            GameObject root = Prefab("SurvivorPod");
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<SurvivorPodController>();
            EntityStateMachine machine = root.AddComponent<EntityStateMachine>();
            machine.customName = "Main";
            machine.initialStateType = new SerializableEntityStateType(typeof(Descent));
            machine.mainStateType = new SerializableEntityStateType(typeof(ReleaseFinished));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { machine };
            root.AddComponent<VehicleSeat>().seatPosition = Child(root, "SeatPosition", Vector3.up * 1f).transform;
            GameObject model = Child(root, "mdlEscapePod", Vector3.zero);
            model.AddComponent<MeshRenderer>().sharedMaterial = StandardMaterial("matEscapePod", new Color(0.75f, 0.75f, 0.7f));
            Child(model, "EscapePodDoor", new Vector3(0f, 1f, 1f)).AddComponent<MeshRenderer>().sharedMaterial = StandardMaterial("matEscapePodDoor", new Color(0.5f, 0.5f, 0.5f));
            AddLight(model, "PodLight", Orange, 8f, 3f);
            Particles(model, "Thrusters", Orange, RemapMaterial("matPodThruster", Orange), true);
            return root;
        }

        // Acrid's display entrance: a spawn flash, a lingering loop, a floor decal and a leap explosion.
        private static GameObject CrocoDisplaySpawnEffect()
        {
            Color green = new Color(0.6f, 0.9f, 0.2f);
            GameObject root = Effect("CrocoDisplaySpawnEffect", 3f, green, mesh: false);
            Particles(root, "SpawnFX", green, RemapMaterial("matCrocoSpawn", green), false);
            Particles(root, "LoopFX", green, RemapMaterial("matCrocoLoop", green), false);
            Child(root, "FloorMesh", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = StandardMaterial("matCrocoFloor", green);
            Child(root, "Billboard, Directional", Vector3.up).AddComponent<MeshRenderer>().sharedMaterial = RemapMaterial("matCrocoBillboard", green);
            GameObject explosion = Child(root, "CrocoLeapExplosion", Vector3.zero);
            Particles(explosion, "Goo", green, RemapMaterial("matCrocoGoo", green), true);
            Particles(explosion, "Sparks", green, RemapMaterial("matCrocoSparks", green), true);
            Child(root, "Decal", Vector3.zero).AddComponent<ThreeEyedGames.Decal>().Material = StandardMaterial("matCrocoDecal", green);
            AddLight(root, "Point Light", green, 6f, 2f);
            return root;
        }

        // Bandit's smoke bomb: a world-space cloud, sparks, a light and a shake.
        private static GameObject SmokeBomb()
        {
            GameObject root = Effect("Bandit2SmokeBomb", 4f, new Color(0.5f, 0.5f, 0.55f), mesh: false);
            Particles(root, "Smoke", Color.white, RemapMaterial("matSmokeBomb", new Color(0.6f, 0.6f, 0.65f, 0.8f)), true);
            Particles(root, "Sparks", Orange, RemapMaterial("matSmokeBombSparks", Orange), true);
            AddLight(root, "Point Light", Orange, 10f, 2f);
            ShakeEmitter shake = root.AddComponent<ShakeEmitter>();
            shake.wave = new Wave { amplitude = 0.4f, frequency = 20f };
            shake.duration = 0.3f;
            shake.radius = 20f;
            return root;
        }

        // The Stone Titan's laser: the beam line to LaserEnd, particles, a light, a shake and a post-process flash.
        private static GameObject TitanLaser()
        {
            Color gold = new Color(1f, 0.75f, 0.3f);
            GameObject root = Prefab("LaserTitan");
            GameObject end = Child(root, "LaserEnd", Vector3.forward * 10f);
            LineRenderer line = Child(root, "Laser", Vector3.zero).AddComponent<LineRenderer>();
            line.sharedMaterial = RemapMaterial("matTitanLaser", gold);
            line.widthMultiplier = 1.5f;
            line.startColor = gold;
            line.endColor = new Color(gold.r, gold.g, gold.b, 0.5f);
            line.positionCount = 2;
            Particles(end, "EndParticles", gold, RemapMaterial("matTitanLaserEnd", gold), true);
            AddLight(end, "Point Light", gold, 12f, 4f);
            Child(root, "PostProcess", Vector3.zero);
            ShakeEmitter shake = root.AddComponent<ShakeEmitter>();
            shake.wave = new Wave { amplitude = 1f, frequency = 30f };
            shake.duration = 1f;
            shake.radius = 40f;
            ChildLocator locator = root.AddComponent<ChildLocator>();
            locator.transformPairs = new[] { new ChildLocator.NameTransformPair { name = "LaserEnd", transform = end.transform } };
            return root;
        }

        private static GameObject TitanCharge()
        {
            Color gold = new Color(1f, 0.75f, 0.3f);
            GameObject root = Prefab("ChargeMegaLaser");
            Particles(root, "Gather", gold, RemapMaterial("matTitanCharge", gold), false);
            AddLight(root, "Point Light", gold, 8f, 3f);
            return root;
        }

        private static EntityStateConfiguration Configuration(System.Type state, params (string field, string text, Object value)[] fields)
        {
            EntityStateConfiguration config = ScriptableObject.CreateInstance<EntityStateConfiguration>();
            config.name = state.FullName;
            config.targetType = state;
            var serialized = new SerializedField[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                serialized[i] = new SerializedField { fieldName = fields[i].field, fieldValue = new SerializedValue { stringValue = fields[i].text, objectValue = fields[i].value } };
            config.serializedFieldsCollection = new SerializedFieldCollection { serializedFields = serialized };
            return config;
        }
    }
}

namespace RoR2
{
    // The monsters' melee: after a wind-up, a blast just in front of the body that hits the other teams.
    internal sealed class MonsterMelee : BaseState
    {
        private const float WindUp = 0.4f, Duration = 0.9f, Radius = 2f;
        private bool struck;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!struck && fixedAge >= WindUp / attackSpeedStat)
            {
                struck = true;
                if (isAuthority && characterBody != null)
                {
                    Vector3 ahead = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
                    if (ahead.sqrMagnitude < 0.0001f) ahead = transform.forward;
                    new BlastAttack
                    {
                        attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                        position = characterBody.corePosition + ahead.normalized * (characterBody.radius + Radius * 0.5f),
                        radius = Radius, baseDamage = damageStat, baseForce = 300f, crit = RollCrit(),
                        falloffModel = BlastAttack.FalloffModel.None
                    }.Fire();
                }
            }
            if (fixedAge >= Duration / attackSpeedStat && isAuthority) outer.SetNextStateToMain();
        }
    }
}

namespace ThreeEyedGames
{
    // Stand-in for the decal component on the game's effects: the material it projects.
    public class Decal : MonoBehaviour
    {
        public Material Material;
    }
}
