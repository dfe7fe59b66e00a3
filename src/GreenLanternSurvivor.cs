/*
 * Builds and registers a playable survivor. It clones the game's Commando body prefab and swaps
 * its model for one loaded from the asset bundle. It then wires that model's renderers, lights,
 * child locator, footsteps, hurtbox, logbook camera, skins, language strings and a SurvivorDef.
 * Register is the single entry point and reads RingConfig, so config must be bound before it runs.
 * The finished SurvivorDef is stored in GreenLanternTheme.GreenLanternDef, which the theme code
 * compares against on character select. Missing required assets or model parts throw
 * InvalidOperationException, so registration stops rather than producing a half-built body.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace HalJordanRoR2;

internal static class GreenLanternSurvivor
{
    /// <summary>
    /// Used as the prefab name, the SurvivorDef cachedName, the skin key and the name of the main
    /// body renderer. GreenLanternTheme also looks the body up by it through BodyCatalog, so
    /// renaming it changes all of these at once.
    /// </summary>
    internal const string BodyName = "GreenLanternBody";
    /// <summary>
    /// These tokens get their English text from LanguageAPI.Add near the end of Register and are
    /// referenced by the body and SurvivorDef.
    /// </summary>
    private const string NameToken = "GREEN_LANTERN_NAME";
    private const string DescriptionToken = "GREEN_LANTERN_DESCRIPTION";
    private const string SubtitleToken = "GREEN_LANTERN_SUBTITLE";
    private const string OutroToken = "GREEN_LANTERN_OUTRO";
    private const string EscapeFailureToken = "GREEN_LANTERN_ESCAPE_FAILURE";
    private const string LogbookToken = "GREEN_LANTERN_LORE";

    /// <summary>
    /// Maps child-locator names to transform names in the model. The five muzzle and ring names all
    /// resolve to the same finger bone, so anything aimed at any of them starts from that finger.
    /// Pairs whose bone is not found are dropped in SetupChildLocator instead of failing.
    /// </summary>
    private static readonly (string Name, string Bone)[] ChildPairs =
    [
        ("MuzzleLeft", "Bip001 R Finger2"),
        ("MuzzleRight", "Bip001 R Finger2"),
        ("MuzzleCenter", "Bip001 R Finger2"),
        ("Muzzle", "Bip001 R Finger2"),
        ("Ring", "Bip001 R Finger2"),
        ("Head", "Bip001 Head"),
        ("Chest", "Bip001 Spine1"),
        ("Stomach", "Bip001 Spine"),
        ("Pelvis", "Bip001 Pelvis"),
        ("HandL", "Bip001 L Hand"),
        ("HandR", "Bip001 R Hand"),
        ("FootL", "Bip001 L Foot"),
        ("FootR", "Bip001 R Foot"),
        ("Lantern", "GreenLanternBattery")
    ];

    internal static void Register(AssetBundle bundle)
    {
        GameObject model = bundle.LoadAsset<GameObject>("mdlGreenLantern");
        GameObject display = bundle.LoadAsset<GameObject>("GreenLanternDisplay");
        Texture2D portrait = bundle.LoadAsset<Texture2D>("GreenLantern_Icon");
        // The portrait is optional and only applied when present; the model and display are
        // required.
        if (model == null || display == null)
            throw new InvalidOperationException("greenlanternassets is missing mdlGreenLantern or GreenLanternDisplay.");
        GameObject commandoPrefab = Resources.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
        if (commandoPrefab == null)
            throw new InvalidOperationException("Could not load the vanilla Commando body prefab.");

        // The third argument is R2API's network-registration flag, set for the gameplay body and
        // left false for the display clone.
        GameObject bodyPrefab = PrefabAPI.InstantiateClone(commandoPrefab, BodyName, true);
        CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
        ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
        if (body == null || modelLocator == null || modelLocator.modelBaseTransform == null || modelLocator.modelTransform == null)
            throw new InvalidOperationException("The cloned Commando body is missing its body or model locator.");

        // The local pose and footstep settings are read before DestroyImmediate, because the old
        // model is gone immediately afterwards and the replacement must sit in the same spot.
        Transform existingModel = modelLocator.modelTransform;
        Vector3 modelPosition = existingModel.localPosition;
        Quaternion modelRotation = existingModel.localRotation;
        GreenLanternFootsteps.Settings footsteps = GreenLanternFootsteps.Capture(existingModel.GetComponent<FootstepHandler>());
        UnityEngine.Object.DestroyImmediate(existingModel.gameObject);

        // Parenting under modelBaseTransform with worldPositionStays false lets the copied local
        // position and rotation apply relative to the body.
        GameObject replacementModel = UnityEngine.Object.Instantiate(model, modelLocator.modelBaseTransform, false);
        replacementModel.name = "mdlGreenLantern";
        replacementModel.transform.localPosition = modelPosition;
        replacementModel.transform.localRotation = modelRotation;
        // Without this the locator would still point at the destroyed Commando model.
        modelLocator.modelTransform = replacementModel.transform;

        body.baseNameToken = NameToken;
        body.subtitleNameToken = SubtitleToken;
        body.bodyColor = new Color(0.15f, 0.9f, 0.25f);
        // If GreenLanternPod.Create returns null, the vanilla pod prefab is kept.
        if (RingConfig.GreenPod.Value)
            body.preferredPodPrefab = GreenLanternPod.Create(body.preferredPodPrefab) ?? body.preferredPodPrefab;
        if (portrait != null)
            body.portraitIcon = portrait;

        ConstructEffects.Load(bundle);
        RingHud.Emblem = bundle.LoadAsset<Texture2D>("Hud_Emblem");
        // Skills are created from the bundle before Apply attaches them to the prefab.
        GreenLanternSkills.Create(bundle, portrait);
        GreenLanternSkills.Apply(bodyPrefab);
        bodyPrefab.AddComponent<FreeflowController>();
        bodyPrefab.AddComponent<FreeflowAura>();
        bodyPrefab.AddComponent<LanternChargeFx>();
        bodyPrefab.AddComponent<HalMotion>();
        bodyPrefab.AddComponent<FlightTrail>();
        bodyPrefab.AddComponent<GreenShield>();
        bodyPrefab.AddComponent<HalLoadout>();
        bodyPrefab.AddComponent<EagleOne>();
        bodyPrefab.AddComponent<HalOutfit>();
        HalDodge.Setup(bodyPrefab);
        // The preloads are deferred to the game's onLoad event rather than run during
        // registration.
        RoR2Application.onLoad += FreeflowAura.Preload;
        RoR2Application.onLoad += FlightTrail.Preload;

        // SetupCharacterModel must run before the skin controller is added below, because
        // ConfigureHalSkin is handed the CharacterModel it returns.
        CharacterModel characterModel = SetupCharacterModel(replacementModel, body);
        SetupChildLocator(replacementModel);
        footsteps.Apply(replacementModel);
        SetupHurtBoxes(replacementModel, bodyPrefab);
        SetupLogbook(replacementModel);
        bodyPrefab.AddComponent<RingPowerController>();

        // The select-screen display gets its own CharacterModel with a null body, since it is
        // never a live character.
        GameObject displayPrefab = PrefabAPI.InstantiateClone(display, "GreenLanternDisplay", false);
        CharacterModel displayModel = SetupCharacterModel(displayPrefab, null);
        displayPrefab.AddComponent<HalSelectDisplay>();

        Plugin.ConfigureHalSkin(replacementModel.AddComponent<ModelSkinController>(), characterModel, BodyName);
        Plugin.ConfigureHalSkin(displayPrefab.AddComponent<ModelSkinController>(), displayModel, "GreenLanternDisplay");

        LanguageAPI.Add(NameToken, "Green Lantern");
        LanguageAPI.Add(SubtitleToken, "Hal Jordan of Sector 2814");
        // Rich-text color tags tint the hint lines; the game's UI renders them.
        LanguageAPI.Add(DescriptionToken, "Hal Jordan wields the power ring, fueled by willpower." +
            "<color=#CCD3E0>\n\n< ! > The ring slowly loses power over time; flying fast and heavy attacks drain it faster." +
            "\n\n< ! > Hold Utility to summon the power battery and recharge, on the ground or in the air." +
            "\n\n< ! > Double-tap Jump to fly. Hold Jump to rise, the descend key to lower, and sprint to fly fast." +
            "\n\n< ! > Keep Construct Combo hits landing to build Freeflow damage; Ring Blast covers range.</color>");
        LanguageAPI.Add(OutroToken, "..and so he left, his will unbroken.");
        LanguageAPI.Add(EscapeFailureToken, "..and so he vanished, the light still burning.");
        LanguageAPI.Add(LogbookToken, "In brightest day, in blackest night, no evil shall escape my sight.");

        // Adding the body lets BodyCatalog resolve BodyName, which PlayingGreenLantern in the
        // theme code relies on.
        ContentAddition.AddBody(bodyPrefab);
        SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
        survivorDef.bodyPrefab = bodyPrefab;
        survivorDef.displayPrefab = displayPrefab;
        survivorDef.displayNameToken = NameToken;
        survivorDef.cachedName = BodyName;
        survivorDef.descriptionToken = DescriptionToken;
        survivorDef.outroFlavorToken = OutroToken;
        survivorDef.mainEndingEscapeFailureFlavorToken = EscapeFailureToken;
        survivorDef.primaryColor = body.bodyColor;
        // The sort value decides this survivor's slot in the select list relative to others'
        // values.
        survivorDef.desiredSortPosition = 99f;
        survivorDef.hidden = false;
        // AddSurvivorDef returns false when R2API refuses the definition, and that is treated as
        // fatal.
        if (!ContentAddition.AddSurvivorDef(survivorDef))
            throw new InvalidOperationException("R2API rejected the Green Lantern SurvivorDef.");

        GreenLanternTheme.GreenLanternDef = survivorDef;

        // Logs a one-line summary for diagnosis. The null-conditional chain leaves the animator
        // entry blank instead of throwing when there is no Animator.
        Plugin.ModLogger.LogInfo(
            $"Green Lantern registered: renderers={characterModel.baseRendererInfos.Length}, " +
            $"lights={characterModel.baseLightInfos.Length}, animator={replacementModel.GetComponent<Animator>()?.runtimeAnimatorController?.name}, " +
            $"lantern={(replacementModel.GetComponentsInChildren<Transform>(true).Any(t => t.name == "GreenLanternBattery") ? "yes" : "no")}.");
    }

    /// <summary>
    /// Adds and fills a CharacterModel for either the gameplay model or the display. The body mesh
    /// and aura renderers are required, through FindRenderer. The battery, the lantern pair and the
    /// civilian mesh are optional. Each opaque material is converted with Plugin.ToHopooMaterial
    /// using the values 1.6, 2.5 or 1. Aura renderers keep their own material, cast no shadow and
    /// ignore overlays.
    /// </summary>
    private static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body)
    {
        Renderer bodyRenderer = FindRenderer(model, BodyName);
        Renderer auraRenderer = FindRenderer(model, "GreenLanternAura");
        Material material = Plugin.ToHopooMaterial(bodyRenderer.sharedMaterial, 1.6f);
        bodyRenderer.sharedMaterial = material;

        // The search includes inactive transforms, so a hidden battery is still found.
        Transform lantern = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "GreenLanternBattery");
        if (lantern != null)
        {
            var lanternRenderer = lantern.GetComponentInChildren<MeshRenderer>(true);
            // Every material slot on the battery mesh is converted, not only the first.
            lanternRenderer.sharedMaterials = lanternRenderer.sharedMaterials.Select(m => Plugin.ToHopooMaterial(m, 2.5f)).ToArray();
        }

        CharacterModel characterModel = model.AddComponent<CharacterModel>();
        characterModel.body = body;
        // Lights are listed by hand further down, so auto-population is turned off.
        characterModel.autoPopulateLightInfos = false;
        characterModel.baseRendererInfos =
        [
            new CharacterModel.RendererInfo
            {
                renderer = bodyRenderer,
                defaultMaterial = material,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false
            },
            new CharacterModel.RendererInfo
            {
                renderer = auraRenderer,
                defaultMaterial = auraRenderer.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                ignoreOverlays = true
            }
        ];

        Renderer baseLanterns = model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == "GreenLanternLanterns");
        Renderer auraLanterns = model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == "GreenLanternAuraLanterns");
        // Both lantern renderers must exist. If either is missing, neither is registered and their
        // materials stay unconverted.
        if (baseLanterns != null && auraLanterns != null)
        {
            Material baseLanternMaterial = Plugin.ToHopooMaterial(baseLanterns.sharedMaterial, 1.6f);
            baseLanterns.sharedMaterial = baseLanternMaterial;
            // Concat builds a new array, so the result is assigned back to replace the two-entry
            // list.
            characterModel.baseRendererInfos = characterModel.baseRendererInfos.Concat(
            [
                new CharacterModel.RendererInfo
                {
                    renderer = baseLanterns,
                    defaultMaterial = baseLanternMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                },
                new CharacterModel.RendererInfo
                {
                    renderer = auraLanterns,
                    defaultMaterial = auraLanterns.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    ignoreOverlays = true
                }
            ]).ToArray();
        }

        Renderer civilianBody = model.GetComponentsInChildren<Renderer>(true)
            .FirstOrDefault(r => r.name == "GreenLanternCivilian");
        if (civilianBody != null)
        {
            Material civilianMaterial = Plugin.ToHopooMaterial(civilianBody.sharedMaterial, 1f);
            civilianBody.sharedMaterial = civilianMaterial;
            characterModel.baseRendererInfos = characterModel.baseRendererInfos.Concat(
            [
                new CharacterModel.RendererInfo
                {
                    renderer = civilianBody,
                    defaultMaterial = civilianMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                }
            ]).ToArray();
        }

        // Lights inside the battery hierarchy are left out, so CharacterModel does not manage
        // them. Every other light is recorded with its authored color as the default. With no
        // battery found, all lights are included.
        characterModel.baseLightInfos = [.. model.GetComponentsInChildren<Light>(true)
            .Where(l => lantern == null || !l.transform.IsChildOf(lantern))
            .Select(l => new CharacterModel.LightInfo { light = l, defaultColor = l.color })];
        // An empty rule set gives items no displays on this model while keeping the field
        // non-null.
        ItemDisplayRuleSet ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
        ruleSet.keyAssetRuleGroups = [];
        characterModel.itemDisplayRuleSet = ruleSet;
        return characterModel;
    }

    /// <summary>
    /// Resolves each ChildPairs bone by exact name among all transforms, including inactive ones,
    /// and the first match wins. The result is written into ChildLocator's transformPairs field by
    /// reflection, public or not. If that field cannot be found, this throws instead of leaving an
    /// empty locator.
    /// </summary>
    private static void SetupChildLocator(GameObject model)
    {
        Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
        ChildLocator.NameTransformPair[] pairs = [.. ChildPairs
            .Select(pair => new ChildLocator.NameTransformPair
            {
                name = pair.Name,
                transform = transforms.FirstOrDefault(t => t.name == pair.Bone)
            })
            .Where(pair => pair.transform != null)];
        ChildLocator locator = model.AddComponent<ChildLocator>();
        var field = typeof(ChildLocator).GetField("transformPairs",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (field is null)
            throw new InvalidOperationException("ChildLocator.transformPairs was not found.");
        field.SetValue(locator, pairs);
    }

    private static void SetupHurtBoxes(GameObject model, GameObject bodyPrefab)
    {
        // Transform.Find with a plain name searches direct children only, so MainHurtbox must sit
        // directly under the model root.
        Transform mainTransform = model.transform.Find("MainHurtbox");
        if (mainTransform == null)
            throw new InvalidOperationException("mdlGreenLantern has no MainHurtbox.");

        // The collider is moved to the entityPrecise layer, the layer the game uses for hurtboxes.
        mainTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;
        HurtBox hurtBox = mainTransform.gameObject.AddComponent<HurtBox>();
        HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
        hurtBox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
        hurtBox.isBullseye = true;
        hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
        hurtBox.hurtBoxGroup = group;
        hurtBox.indexInGroup = 0;
        // There is a single hurtbox, so it is both the group's only entry at index 0, its main
        // hurtbox and its one bullseye.
        group.hurtBoxes = [hurtBox];
        group.mainHurtBox = hurtBox;
        group.bullseyeCount = 1;
    }

    private static void SetupLogbook(GameObject model)
    {
        ModelPanelParameters panel = model.AddComponent<ModelPanelParameters>();
        // If LogBookFocus or LogBookCamera is missing, Find returns null and the field is simply
        // left null.
        panel.focusPointTransform = model.transform.Find("LogBookFocus");
        panel.cameraPositionTransform = model.transform.Find("LogBookCamera");
        panel.modelRotation = Quaternion.identity;
        panel.minDistance = 1.5f;
        panel.maxDistance = 6f;
    }

    /// <summary>
    /// Returns the first renderer, including inactive ones, whose name matches exactly, and throws
    /// naming the missing renderer otherwise.
    /// </summary>
    private static Renderer FindRenderer(GameObject model, string name)
    {
        Renderer renderer = model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == name);
        return renderer == null
            ? throw new InvalidOperationException($"Green Lantern model is missing renderer '{name}'.")
            : renderer;
    }
}
