using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // The constructs: prefabs loaded from the greenlanternassets bundle, drawn with a
    // lattice material whose alpha is driven per renderer, each lit by its own green
    // light added here in code.
    internal static class ConstructEffects
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly int AlphaProperty = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// True once any prefab is in the table. Because of the throw in Load, in practice this
        /// means every ability construct was found.
        /// </summary>
        internal static bool Loaded => Prefabs.Count > 0;

        // Set only when the bundle holds every Corps construct.
        internal static bool HasCorps { get; private set; }

        internal static bool Has(ConstructKind kind) => Prefabs.ContainsKey("Construct_" + kind);

        // The lattice material, used to style objects that aren't ring constructs.
        internal static Material Material
        {
            get
            {
                GameObject prefab;

                // Returns null both before loading and when the burst prefab has no renderer, so
                // callers must check for null.
                return Prefabs.TryGetValue("Construct_Burst", out prefab)
                    ? prefab.GetComponentInChildren<Renderer>(true)?.sharedMaterial
                    : null;
            }
        }

        internal static void Load(AssetBundle bundle)
        {
            // The abilities' constructs (required), then the car (optional) and the
            // Corps constructs (optional): a variant ships whichever it has.
            foreach (string name in new[]
            {
                "Construct_Fist", "Construct_Glove", "Construct_Hammer", "Construct_Mace",
                "Construct_Sword", "Construct_Bat", "Construct_Bolt", "Construct_Burst",
            })
            {
                GameObject prefab = bundle.LoadAsset<GameObject>(name);

                if (prefab == null)
                {
                    // A missing ability construct stops the whole load, and nothing is added to
                    // the table for the names after it.
                    throw new System.InvalidOperationException("greenlanternassets is missing " + name + ".");
                }

                Prefabs[name] = prefab;
            }

            GameObject car = bundle.LoadAsset<GameObject>("Construct_Car");

            if (car != null)
            {
                Prefabs["Construct_Car"] = car;
            }

            int corpsCount = 0;
            var kinds = (ConstructKind[])System.Enum.GetValues(typeof(ConstructKind));

            foreach (ConstructKind kind in kinds)
            {
                string name = "Construct_" + kind;

                // Only DC_ kinds are counted here, so an ability prefab that is also an enum value
                // is never counted twice.
                if (kind.ToString().StartsWith("DC_", System.StringComparison.Ordinal))
                {
                    GameObject prefab = bundle.LoadAsset<GameObject>(name);

                    if (prefab != null)
                    {
                        Prefabs[name] = prefab;
                        corpsCount++;
                    }
                }
            }

            // HasCorps needs every DC_ kind in the enum to have a prefab; one missing leaves it
            // false while the ones found stay usable through Has.
            HasCorps = corpsCount == kinds.Count(k => k.ToString().StartsWith("DC_", System.StringComparison.Ordinal));

            Plugin.ModLogger.LogInfo(
                $"Corps constructs in the bundle: {corpsCount}{(HasCorps ? " (Corps loadouts enabled)" : string.Empty)}.");
        }

        // A construct held by the hand: appears, holds aimed (duration seconds), then
        // dissolves.
        internal static void SpawnConstruct(ConstructKind kind, Transform hand, Vector3 aimDirection, float duration, float scale = 1f)
        {
            if (!Loaded || hand == null)
            {
                return;
            }

            if (!Prefabs.TryGetValue("Construct_" + kind, out GameObject prefab))
            {
                return;
            }

            GameObject instance = Object.Instantiate(prefab);

            instance.AddComponent<ConstructVisual>().Initialize(kind, hand, aimDirection, duration, scale);
        }

        // For the long-held channel constructs, which outlast one attack. The hand keeps
        // it aimed every frame, and the caller decides when it leaves.
        internal static HeldConstruct SpawnHeld(ConstructKind kind, Transform hand, Vector3 aimDirection, float scale = 1f)
        {
            if (hand == null || !Prefabs.TryGetValue("Construct_" + kind, out GameObject prefab))
            {
                return null;
            }

            HeldConstruct held = Object.Instantiate(prefab).AddComponent<HeldConstruct>();

            held.Initialize(hand, aimDirection, scale);

            return held;
        }

        // A construct fixed to the world: appears, stands for its lifetime, dissolves.
        // The actor comes back so the caller can adjust it afterwards.
        internal static ConstructActor SpawnActor(ConstructKind kind, Vector3 position, Quaternion rotation, float lifetime, float scale = 1f, float lightRange = 8f, float lightIntensity = 4f)
        {
            if (!Prefabs.TryGetValue("Construct_" + kind, out GameObject prefab))
            {
                return null;
            }

            ConstructActor actor = Object.Instantiate(prefab, position, rotation).AddComponent<ConstructActor>();

            actor.Initialize(lifetime, scale, lightRange, lightIntensity);

            return actor;
        }

        // A lone lattice shell at full alpha with a small light. The caller owns its
        // lifetime.
        internal static GameObject SpawnShell(Vector3 position, float scale)
        {
            if (!Loaded)
            {
                return null;
            }

            // Random.rotation gives each shell a different lattice orientation, so repeated shells
            // don't look stamped out.
            GameObject shell = Object.Instantiate(Prefabs["Construct_Burst"], position, Random.rotation);

            shell.transform.localScale = Vector3.one * scale;
            SetAlpha(shell.GetComponentsInChildren<Renderer>(), new MaterialPropertyBlock(), 1f);
            AddLight(shell, 3f, 3f);

            return shell;
        }

        // A hammer swung down over a point.
        internal static void SpawnSlamHammer(Vector3 origin, Vector3 forward, float duration, float scale)
        {
            if (!Loaded)
            {
                return;
            }

            GameObject hammer = Object.Instantiate(Prefabs["Construct_Hammer"]);

            hammer.AddComponent<ConstructVisual>().InitializeSlam(origin, forward, duration, scale);
        }

        // A travelling construct: a bolt flying from one point to another, gone when it
        // gets there.
        internal static void SpawnBolt(Vector3 from, Vector3 to)
        {
            if (!Loaded)
            {
                return;
            }

            GameObject instance = Object.Instantiate(Prefabs["Construct_Bolt"], from, Quaternion.LookRotation(to - from));

            instance.AddComponent<BoltVisual>().Initialize(to);
        }

        // A burst of lattice where something was torn apart, more of it for a bigger
        // thing.
        internal static void SpawnBurst(Vector3 position, float scale, float lifetime = 0.28f)
        {
            if (!Loaded)
            {
                return;
            }

            GameObject instance = Object.Instantiate(Prefabs["Construct_Burst"], position, Random.rotation);

            instance.AddComponent<BurstVisual>().Initialize(scale, lifetime);
        }

        /// <summary>
        /// The block is read back from each renderer before _Alpha is set, which keeps any other
        /// properties already on that renderer. One block can therefore be shared across renderers.
        /// </summary>
        internal static void SetAlpha(Renderer[] renderers, MaterialPropertyBlock block, float alpha)
        {
            foreach (Renderer renderer in renderers)
            {
                renderer.GetPropertyBlock(block);
                block.SetFloat(AlphaProperty, alpha);
                renderer.SetPropertyBlock(block);
            }
        }

        internal static Light AddLight(GameObject owner, float range, float intensity)
        {
            var light = owner.AddComponent<Light>();

            light.type = LightType.Point;
            light.color = new Color(0.3f, 1f, 0.4f);
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;

            return light;
        }
    }

    // A construct that lives for one attack: held at the hand (or over a slam point),
    // swung or thrust along the aim, then faded out.
    internal sealed class ConstructVisual : MonoBehaviour
    {
        private const float PopInTime = 0.06f;
        private ConstructKind kind;
        private Transform hand;
        private Vector3 aim;
        private float duration;
        private float scale;
        private float age;
        private bool slam;
        private Vector3 slamOrigin;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        private Light glow;
        private float glowIntensity;

        internal void Initialize(ConstructKind constructKind, Transform anchor, Vector3 aimDirection, float lifetime, float size)
        {
            kind = constructKind;
            hand = anchor;
            // A zero or near-zero aim falls back to world forward, since LookRotation cannot face
            // a zero vector.
            aim = aimDirection.sqrMagnitude > 0.0001f ? aimDirection.normalized : Vector3.forward;
            // There is a floor of 0.15 s so that a zero or negative duration never divides by zero
            // in Apply, and the pop-in and swing still show.
            duration = Mathf.Max(0.15f, lifetime);
            scale = size;
            Setup(2.5f, 2.2f);
            Apply();
        }

        internal void InitializeSlam(Vector3 origin, Vector3 forward, float lifetime, float size)
        {
            slam = true;
            kind = ConstructKind.Hammer;
            slamOrigin = origin;
            // The slam forward is flattened onto the ground plane. A straight-down forward would
            // normalize to zero, and LookRotation in Apply would then have no direction to face.
            aim = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            duration = Mathf.Max(0.3f, lifetime);
            scale = size;
            Setup(7f, 4f);
            Apply();
        }

        private void Setup(float lightRange, float lightIntensity)
        {
            renderers = GetComponentsInChildren<Renderer>();
            block = new MaterialPropertyBlock();
            glow = ConstructEffects.AddLight(gameObject, lightRange, lightIntensity);
            glowIntensity = lightIntensity;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;

            // A held construct whose hand is destroyed goes with it. A slam has no hand and is
            // ended only by its age.
            if (age >= duration || (!slam && hand == null))
            {
                Destroy(gameObject);
                return;
            }

            Apply();
        }

        private void Apply()
        {
            float life = Mathf.Clamp01(age / duration);
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / PopInTime));
            // Full alpha for the first 60% of life, then a linear fade to zero. For example, life
            // 0.8 gives (0.8−0.6)/0.4 = 0.5, so half alpha.
            float fade = life < 0.6f ? 1f : Mathf.Lerp(1f, 0f, (life - 0.6f) / 0.4f);
            // The swing finishes at 45% of life and holds there while the construct fades.
            float swing = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(life / 0.45f));
            Quaternion facing = Quaternion.LookRotation(aim, Vector3.up);

            if (slam)
            {
                transform.position = slamOrigin;
                transform.rotation = facing * Quaternion.Euler(Mathf.Lerp(-35f, 105f, swing), 0f, 0f);
            }
            else
            {
                transform.position = hand.position;

                switch (kind)
                {
                    case ConstructKind.Fist:
                    case ConstructKind.Glove:
                    case ConstructKind.DC_LightFist:
                    case ConstructKind.DC_ClosedHand:
                    case ConstructKind.DC_RobotHand:
                    case ConstructKind.DC_RobotHandL:
                    case ConstructKind.DC_KilowogFist:
                    case ConstructKind.DC_KilowogHand:
                        // A straight punch out along the aim.
                        transform.rotation = facing;
                        transform.position = hand.position + (aim * Mathf.Lerp(0f, 0.55f, swing));
                        break;

                    case ConstructKind.DC_GloveSpring:
                        // Sprung out further, with a recoil once it has landed.
                        transform.rotation = facing;
                        transform.position = hand.position + (aim * (Mathf.Lerp(0f, 0.9f, swing)
                            - (0.25f * Mathf.Sin(Mathf.Clamp01((life - 0.45f) / 0.3f) * Mathf.PI) * swing)));
                        break;

                    case ConstructKind.DC_Buzzsaw:
                        // Spinning on edge as it flies out.
                        transform.rotation = facing * Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(0f, age * 1440f, 0f);
                        transform.position = hand.position + (aim * Mathf.Lerp(0.25f, 1.1f, swing));
                        break;

                    case ConstructKind.Hammer:
                    case ConstructKind.DC_Hammer:
                        transform.rotation = facing * Quaternion.Euler(Mathf.Lerp(-40f, 110f, swing), 0f, 0f);
                        break;

                    case ConstructKind.Bat:
                        transform.rotation = facing * Quaternion.Euler(Mathf.Lerp(125f, -15f, swing), 0f, 0f);
                        break;

                    case ConstructKind.Mace:
                    case ConstructKind.Sword:
                        // A sideways sweep across the aim.
                        transform.rotation = facing * Quaternion.Euler(0f, Mathf.Lerp(35f, -150f, swing), 0f)
                            * Quaternion.Euler(0f, 0f, kind == ConstructKind.Sword ? -80f : -95f);
                        break;
                }
            }

            // The construct starts at 20% of its size and reaches full size once the 0.06 s pop-in
            // has passed.
            transform.localScale = Vector3.one * (scale * Mathf.Lerp(0.2f, 1f, grow));
            ConstructEffects.SetAlpha(renderers, block, grow * fade);

            if (glow != null)
            {
                glow.intensity = glowIntensity * grow * fade;
            }
        }
    }

    // A small bolt flying straight to its destination, gone once it arrives.
    internal sealed class BoltVisual : MonoBehaviour
    {
        private const float Speed = 160f;
        private Vector3 target;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;

        internal void Initialize(Vector3 destination)
        {
            target = destination;
            renderers = GetComponentsInChildren<Renderer>();
            block = new MaterialPropertyBlock();
            ConstructEffects.AddLight(gameObject, 3f, 2f);
            transform.localScale = new Vector3(1.2f, 1.2f, 1.6f);
            ConstructEffects.SetAlpha(renderers, block, 1f);
        }

        private void Update()
        {
            transform.position = Vector3.MoveTowards(transform.position, target, Speed * Time.deltaTime);

            // MoveTowards never overshoots, so the bolt lands exactly on the target and this
            // distance check always passes on arrival. At 160 m/s, a 200 m shot takes about 1.25
            // s.
            if ((transform.position - target).sqrMagnitude < 0.01f)
            {
                Destroy(gameObject);
            }
        }
    }

    // A burst that swells and fades over its short life; bigger bursts are fainter.
    internal sealed class BurstVisual : MonoBehaviour
    {
        private float scale;
        private float lifetime;
        private float age;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        private Light flash;
        private float flashIntensity;

        internal void Initialize(float size, float life)
        {
            scale = size;
            // The 0.05 s floor keeps age / lifetime finite.
            lifetime = Mathf.Max(0.05f, life);
            renderers = GetComponentsInChildren<Renderer>();
            block = new MaterialPropertyBlock();
            flashIntensity = 3f + size;
            flash = ConstructEffects.AddLight(gameObject, 2.5f + (size * 1.5f), flashIntensity);
            Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;

            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            Apply();
        }

        private void Apply()
        {
            float t = Mathf.Clamp01(age / lifetime);

            // The square root makes the burst swell fast and then slow down. At t 0.25 it is
            // already at 62.5% of full size.
            transform.localScale = Vector3.one * (scale * Mathf.Lerp(0.25f, 1f, Mathf.Sqrt(t)));

            // Bursts up to scale 2.5 start at full alpha, and larger ones are dimmer in
            // proportion. Scale 4.2 starts at about 0.6, and scale 5 at 0.5.
            float shown = (1f - t) * Mathf.Clamp01(2.5f / Mathf.Max(scale, 0.01f));

            ConstructEffects.SetAlpha(renderers, block, shown);
            flash.intensity = flashIntensity * shown;
        }
    }

    // Damage, aiming and feedback shared between the Corps constructs.
    internal static class CorpsDamage
    {
        // A construct's blast: hits everyone but the owner, with the move's procs.
        // Returns how many it struck.
        internal static int Blast(CharacterBody owner, Vector3 position, float radius, float coefficient, DamageType type, Vector3 force, float procCoefficient = 1f, BlastAttack.FalloffModel falloff = BlastAttack.FalloffModel.None)
        {
            if (owner == null)
            {
                return 0;
            }

            BlastAttack.Result result = new BlastAttack
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.Player,
                position = position,
                radius = radius,
                falloffModel = falloff,
                baseDamage = owner.damage * coefficient * RingConfig.ConstructDamageMultiplier.Value,
                baseForce = 600f,
                bonusForce = force,
                crit = owner.RollCrit(),
                procCoefficient = procCoefficient,
                damageType = type,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default,
            }.Fire();

            // Stance-break build-up scales with the proc coefficient, at 2 per blast for a
            // full-proc hit.
            StanceBreak.AddFromBlast(result, 2f * procCoefficient);

            return result.hitCount;
        }

        internal static bool IsLocalPlayer(CharacterBody body)
        {
            // Authority and player control together mean the body belongs to the player at this
            // machine, so other clients stay silent.
            return body != null && body.hasEffectiveAuthority && body.isPlayerControlled;
        }

        // Sounds play only for the player who made the construct.
        internal static void Sound(CharacterBody owner, string group, float volume)
        {
            if (IsLocalPlayer(owner))
            {
                RingAudio.PlayNamed(group, volume);
            }
        }

        // Soft-lock: the live enemy nearest the aim line within a cone and in sight.
        // Null when there's no one within the cone.
        internal static Vector3? SoftLock(CharacterBody owner, Ray aim, float range, float angle)
        {
            if (owner == null || owner.teamComponent == null)
            {
                return null;
            }

            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByDistinctEntity = true,
            };

            search.RefreshCandidates();
            // The owner is removed from the candidates, so the lock never lands on the caster.
            search.FilterOutGameObject(owner.gameObject);

            // Results are sorted by angle, so the first live hurt box is the one closest to the
            // aim line. Dead ones are skipped, not returned.
            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (hurtBox != null && hurtBox.healthComponent != null && hurtBox.healthComponent.alive)
                {
                    return hurtBox.transform.position;
                }
            }

            return null;
        }

        // Where the aim line lands: the first surface or body along it, or the full
        // range when nothing's there.
        internal static Vector3 AimPoint(CharacterBody owner, Ray aim, float range)
        {
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;

            // CharacterRaycast ignores the owner's own colliders, so the aim line doesn't stop on
            // Hal himself.
            if (owner != null && Util.CharacterRaycast(owner.gameObject, aim, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            return aim.GetPoint(range);
        }

        // The ground under a point, searched from a little above it to a fair way
        // below; the point itself when there's no ground there.
        internal static Vector3 Ground(Vector3 point, float above = 3f, float below = 14f)
        {
            // The ray starts above the point so that a point slightly below the ground still finds
            // the surface. It covers above + below, which is 17 m by default.
            if (!Physics.Raycast(point + (Vector3.up * above), Vector3.down, out RaycastHit hit, above + below, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return point;
            }

            return hit.point;
        }

        // A flat facing: the direction with any up/down dropped, or the fallback when
        // it points straight up or down.
        internal static Vector3 Flat(Vector3 direction, Vector3 fallback)
        {
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);

            // Below a squared length of 0.0001, the direction is treated as vertical and the
            // fallback is used.
            return flat.sqrMagnitude > 0.0001f ? flat.normalized : fallback;
        }

        // A camera shake centred on where a big construct lands.
        internal static void Shake(Vector3 position, float amplitude, float duration, float radius)
        {
            ShakeEmitter.CreateSimpleShakeEmitter(position, new Wave { amplitude = amplitude, frequency = 20f, cycleOffset = 0f }, duration, radius, true);
        }
    }

    // A construct Hal holds while he stays there throwing it: springing up, aimed where
    // he aims every frame until he lets go and it fades away.
    internal sealed class HeldConstruct : MonoBehaviour
    {
        private const float PopInTime = 0.12f;
        private const float HeldBrightness = 0.6f;
        private const float FadeTime = 0.2f;
        private Transform hand;
        private Vector3 aim;
        private float scale;
        private float age;
        private float kick;
        /// <summary>
        /// A value of −1 means not released yet. Release saves the age only once, so calling it
        /// again does not restart the fade.
        /// </summary>
        private float releasedAt = -1f;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        private Light glow;

        internal Vector3 Muzzle(float barrel) => transform.position + (transform.forward * (barrel * scale));

        internal void Initialize(Transform anchor, Vector3 aimDirection, float size)
        {
            hand = anchor;
            scale = size;
            Aim(aimDirection);

            renderers = GetComponentsInChildren<Renderer>();
            block = new MaterialPropertyBlock();
            glow = ConstructEffects.AddLight(gameObject, 2.5f, 1.8f);

            Apply();
        }

        internal void Aim(Vector3 direction)
        {
            if (direction.sqrMagnitude > 0.0001f)
            {
                aim = direction.normalized;
            }
        }

        // A punch going out: a small recoil that eases back, so a swing reads as a beat.
        internal void Kick()
        {
            kick = 1f;
        }

        internal void Release()
        {
            if (releasedAt < 0f)
            {
                releasedAt = age;
            }
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // The kick falls off at 9 per second, so a full kick fades in about 0.11 s.
            kick = Mathf.MoveTowards(kick, 0f, Time.deltaTime * 9f);

            // A construct whose hand is gone is destroyed at once, skipping the fade. A released
            // one is destroyed once FadeTime has run out.
            if (hand == null || (releasedAt >= 0f && age - releasedAt >= FadeTime))
            {
                Destroy(gameObject);
                return;
            }

            Apply();
        }

        private void Apply()
        {
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / PopInTime));
            float fade = releasedAt < 0f ? 1f : 1f - Mathf.Clamp01((age - releasedAt) / FadeTime);

            transform.rotation = Quaternion.LookRotation(aim, Vector3.up);
            // The kick pulls the construct 0.07 m back along the aim, scaled by the kick's size.
            transform.position = hand.position - (aim * (0.07f * kick));
            transform.localScale = Vector3.one * (scale * Mathf.Lerp(0.3f, 1f, grow));

            ConstructEffects.SetAlpha(renderers, block, grow * fade * HeldBrightness);
            // The light doubles at the moment of a kick and eases back as the kick decays.
            glow.intensity = 1.8f * grow * fade * (1f + kick);
        }
    }

    // A construct that isn't held: fixed where it was built, standing for its lifetime,
    // dissolving out, glowing from its own green light.
    internal sealed class ConstructActor : MonoBehaviour
    {
        private const float PopInTime = 0.22f;
        private const float LightScale = 0.45f;
        private float lifetime;
        private float scale;
        private float age;
        private float fadeTime = 0.35f;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        private Light glow;
        private float glowIntensity;
        internal float Brightness { get; set; } = 0.3f;

        internal void Initialize(float life, float size, float lightRange, float lightIntensity)
        {
            lifetime = life;
            scale = size;
            renderers = GetComponentsInChildren<Renderer>();
            block = new MaterialPropertyBlock();
            glow = ConstructEffects.AddLight(gameObject, lightRange, lightIntensity * LightScale);
            glowIntensity = lightIntensity * LightScale;
            Apply();
        }

        // Cuts the remaining life short: whatever hasn't dissolved yet fades out in the
        // given time instead of the full one.
        internal void Dissolve(float fade)
        {
            fadeTime = fade;
            // Dissolve can only shorten the lifetime, never lengthen it. A later call with a
            // longer fade keeps the earlier end but stretches the fade curve.
            lifetime = Mathf.Min(lifetime, age + fade);
        }

        private void Update()
        {
            age += Time.deltaTime;

            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            Apply();
        }

        private void Apply()
        {
            // Growing into being: out of nothing to a pop a touch over its resting size.
            float t = Mathf.Clamp01(age / PopInTime);
            float grow;

            if (t < 1f)
            {
                grow = Mathf.Lerp(0.2f, 1.08f, Mathf.SmoothStep(0f, 1f, t));
            }
            else
            {
                // Past the pop it settles into its resting size (1.0) over the next beat.
                float settle = Mathf.Clamp01((age - PopInTime) / 0.12f);

                grow = Mathf.Lerp(1.08f, 1f, settle);
            }

            // Alpha ramps down over the last fadeTime seconds before lifetime ends. With a
            // lifetime shorter than fadeTime, the construct never reaches full alpha.
            float fade = Mathf.Clamp01((lifetime - age) / fadeTime);

            transform.localScale = Vector3.one * (scale * grow);

            // The construct reaches full alpha at two-thirds of the pop-in, which is about 0.15 s.
            float shown = Mathf.Clamp01(t * 1.5f) * fade;

            ConstructEffects.SetAlpha(renderers, block, shown * Brightness);
            glow.intensity = glowIntensity * shown;
        }
    }

    // The tank: dropped where Hal calls it, facing where he faces. Over its short life
    // it turns toward what he aims at and fires four shells; only the authority copy
    // deals the damage.
    internal sealed class TankConstruct : MonoBehaviour
    {
        private const float Lifetime = 2.2f;
        private const float Range = 200f;
        private const float ShellRadius = 5f;
        private const float ShellCoefficient = 3f;
        private const float LockAngle = 12f;
        private static readonly float[] ShotTimes = { 0.45f, 0.75f, 1.05f, 1.35f };
        private static readonly Vector3 MuzzleOffset = new Vector3(0f, 1.1f, 1.85f);
        private CharacterBody owner;
        private bool authority;
        private int shots;
        private float age;

        internal static void Spawn(CharacterBody owner, bool authority, Vector3 position, Vector3 forward)
        {
            // A null actor means there is no tank prefab, and then nothing spawns, shoots or
            // plays.
            ConstructActor actor = ConstructEffects.SpawnActor(ConstructKind.DC_Tank, position,
                Quaternion.LookRotation(forward, Vector3.up), Lifetime, 1f, 10f, 5f);

            if (actor == null)
            {
                return;
            }

            TankConstruct tank = actor.gameObject.AddComponent<TankConstruct>();
            tank.owner             = owner;
            tank.authority         = authority;

            ConstructEffects.SpawnBurst(position + Vector3.up, 3.5f, 0.3f);
            CorpsDamage.Sound(owner, "Tank_Spawn", RingConfig.BlastVolume.Value);
        }

        private void Update()
        {
            age += Time.deltaTime;

            // After the fourth shot the tank stops turning and sits until its actor's 2.2 s
            // lifetime removes it.
            if (owner == null || shots >= ShotTimes.Length)
            {
                return;
            }

            Ray aim = owner.inputBank != null
                ? owner.inputBank.GetAimRay()
                : new Ray(owner.corePosition, transform.forward);

            // The target is the enemy soft-locked within 12°, or failing that the point the aim
            // line reaches, up to 200 m away.
            Vector3 target = CorpsDamage.SoftLock(owner, aim, Range, LockAngle) ?? CorpsDamage.AimPoint(owner, aim, Range);

            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(CorpsDamage.Flat(
                    target - transform.position, transform.forward), Vector3.up), 240f * Time.deltaTime);

            // At most one shot fires per frame. A long frame that spans two shot times fires the
            // second shot on the next frame.
            if (age >= ShotTimes[shots])
            {
                // The count goes up before Fire, so the trace numbers the shells from 1 to 4.
                shots++;
                Fire(target);
            }
        }

        private void Fire(Vector3 target)
        {
            Vector3 muzzle = transform.TransformPoint(MuzzleOffset);

            ConstructEffects.SpawnBolt(muzzle, target);
            ConstructEffects.SpawnBurst(muzzle, 1.4f, 0.18f);
            ConstructEffects.SpawnBurst(target, 4.2f, 0.35f);
            CorpsDamage.Shake(target, 0.3f, 0.2f, 20f);
            CorpsDamage.Sound(owner, "Corps_Blast", RingConfig.BlastVolume.Value);
            CorpsDamage.Sound(owner, "Tank_Fire", RingConfig.BlastVolume.Value);

            // Visuals and sound play on every copy, but only the authority copy fires the
            // BlastAttack, so each shell hits once.
            if (authority)
            {
                // The push runs from the muzzle toward the target.
                int hits = CorpsDamage.Blast(owner, target, ShellRadius, ShellCoefficient, DamageType.Generic,
                    (target - muzzle).normalized * 900f, 1f, BlastAttack.FalloffModel.None);

                HalAutoTest.Trace($"tank shell {shots}: muzzle {muzzle} target {target} ({(target - muzzle).magnitude:0.0} m) hits {hits}");
            }
        }
    }
}
