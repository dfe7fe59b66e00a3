// The host's part: lays out the game folder, loads the plug-ins as BepInEx does, runs the game
// stand-in frame after frame and plays the player's part from script commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace HalHost;

/// <summary>
/// Owns one game session: it lays out the plug-in folder, registers the dependency GUIDs, boots
/// with plug-in loading as the boot callback, and then advances frames as script commands ask.
/// </summary>
public sealed class HostGame
{
    /// <summary>
    /// Every frame passes this fixed 1/60 s step, so game time advances the same amount whether or
    /// not RealTime pacing is on. Wait also uses it to turn seconds into a frame count.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    /// <summary>The libraries beside the mod whose stand-ins are in the host: BepInEx counts them as loaded plug-ins.</summary>
    private static readonly string[] Libraries =
        { R2API.ContentManagement.R2APIContentManager.PluginGUID, R2API.LanguageAPI.PluginGUID, R2API.PrefabAPI.PluginGUID };
    /// <summary>
    /// Registered only when the constructor's riskOfOptions is true, so a plug-in with a hard
    /// dependency on this GUID is refused when it is false.
    /// </summary>
    private const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

    public string Root { get; }
    /// <summary>The survivor chosen in the lobby.</summary>
    public string Survivor { get; set; } = "GreenLanternBody";
    public string PluginFolder { get; }
    public bool RealTime { get; set; }
    public TextWriter Out { get; set; } = System.Console.Out;
    /// <summary>
    /// LoadPlugins writes its "Loading" and missing-dependency lines through this source.
    /// </summary>
    private readonly BepInEx.Logging.ManualLogSource log = new("BepInEx");
    /// <summary>Damage and deaths the game reported since the last `hits` command.</summary>
    private static readonly List<string> Hits = new();
    /// <summary>
    /// Hits and both handlers are static, so they subscribe once per process and every HostGame
    /// shares the list. That is why the constructor clears Hits instead of subscribing again.
    /// </summary>
    static HostGame()
    {
        // victimBody may be null, which leaves the name blank. The " crit" suffix is added only
        // for critical hits, and health is read after the damage is applied.
        GlobalEventManager.onServerDamageDealt += r => Hits.Add($"hit t={Time.time:0.00} {r.victimBody?.name} -{r.damageDealt:0.0}{(r.damageInfo.crit ? " crit" : "")} health={r.victim.health:0.0}");
        GlobalEventManager.onCharacterDeathGlobal += r => Hits.Add($"died t={Time.time:0.00} {r.victimBody?.name}");
    }

    /// <summary>
    /// The steps run in a fixed order: files are copied, then static state is reset, then library
    /// GUIDs are registered, and only then does Boot run LoadPlugins. Dependency checks therefore
    /// see the libraries, and the scan finds the copied build.
    /// </summary>
    public HostGame(string root, string pluginBuild, bool riskOfOptions = true)
    {
        Root = Path.GetFullPath(root);
        PluginFolder = Path.Combine(Root, "BepInEx", "plugins", "HalJordanRoR2");
        Directory.CreateDirectory(PluginFolder);
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        // Only the top-level files of pluginBuild are copied. Overwrite is on, so running again
        // with the same root replaces the earlier build.
        foreach (string file in Directory.GetFiles(pluginBuild))
            File.Copy(file, Path.Combine(PluginFolder, Path.GetFileName(file)), true);
        // These resets clear what a previous HostGame in the same process left behind: frames,
        // recorded hits, registered plug-ins and settings pages.
        EngineLoop.Reset();
        Hits.Clear();
        Paths.SetRoot(Root);
        Chainloader.PluginInfos.Clear();
        RiskOfOptions.ModSettingsManager.Pages.Clear();
        // Each GUID is entered with version 1.0.0 and no instance, which only satisfies the
        // hard-dependency check in LoadPlugins.
        foreach (string guid in riskOfOptions ? Libraries.Append(RiskOfOptionsGuid) : Libraries)
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        RoR2Application.Boot(LoadPlugins);
    }

    /// <summary>BepInEx's chain loader: every BaseUnityPlugin with [BepInPlugin] under plugins/, on one manager object.</summary>
    private void LoadPlugins()
    {
        // All plug-ins become components of this one object. DontDestroyOnLoad keeps them alive
        // across scene changes.
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // The search covers the whole plugins tree, not just this mod's folder.
        foreach (string dll in Directory.GetFiles(Path.Combine(Root, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(dll); }
            catch (BadImageFormatException) { continue; } // a native library
            // An assembly already loaded under the same simple name is reused instead of being
            // loaded a second time. The version is not compared.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                                ?? Assembly.LoadFrom(dll);
            // Only concrete subclasses are considered, and a type without [BepInPlugin] is then
            // skipped.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                // Only hard dependencies are checked, and only the first missing GUID is reported.
                // The check runs against PluginInfos as it stands at this point in the scan, so a
                // dependency is met only if it was registered up front or loaded earlier in file
                // order.
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    log.LogError($"Could not load [{meta.Name} {meta.Version}]: missing dependency {missing}");
                    continue;
                }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta, Location = dll };
                // The plug-in is registered before AddComponent, so a plug-in found later in the
                // scan can list it as a hard dependency.
                Chainloader.PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }

    private readonly System.Diagnostics.Stopwatch clock = new();
    /// <summary>
    /// The stopwatch time, in seconds, at which the next frame is due.
    /// </summary>
    private double frameDue;

    /// <summary>One frame; in real time it waits for the wall clock (a lag of over 0.1 s is dropped, not caught up).</summary>
    public void Frame()
    {
        EngineLoop.Frame(FrameTime);
        if (!RealTime) return;
        // Start has no effect on a running stopwatch, so the first real-time frame is the one that
        // starts the clock.
        clock.Start();
        // Example: with frameDue at 1.0 and the clock at 1.3, frameDue becomes max(1.0167, 1.2) =
        // 1.2, so ahead is -100 and there is no sleep. With the clock at 0.99, frameDue becomes
        // 1.0167, so the frame sleeps 26 ms.
        frameDue = Math.Max(frameDue + FrameTime, clock.Elapsed.TotalSeconds - 0.1);
        int ahead = (int)((frameDue - clock.Elapsed.TotalSeconds) * 1000);
        if (ahead > 0) System.Threading.Thread.Sleep(ahead);
    }

    /// <summary>Runs frames for the given game time.</summary>
    public void Wait(float seconds)
    {
        // At least one frame always runs. For example, 0.5 s gives 30 frames, while 0 or a
        // negative time gives 1. The loop stops early once quit is requested.
        for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)); i < n && !Application.QuitRequested; i++) Frame();
    }

    /// <summary>One script line; false once the game should stop.</summary>
    public bool Command(string line)
    {
        // A null separator splits on any whitespace.
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are ignored, and the script continues.
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        // Arguments are parsed only when a case asks for them. A malformed number or a missing
        // argument throws out of Command. Key names ignore case.
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        KeyCode K(int i) => Enum.Parse<KeyCode>(a[i], true);
        switch (a[0])
        {
            case "wait": Wait(F(1)); break;
            // An input command given before a run starts the run first and then handles the same
            // line again. By then Run.instance is set, so the normal case takes it.
            case "press" or "release" or "tap" or "hold" or "move" when Run.instance == null:
                StartRun();
                return Command(line);
            case "press": Input.SetKey(K(1), true); Frame(); break;
            case "release": Input.SetKey(K(1), false); Frame(); break;
            // The key is held for two frames and released on a third.
            case "tap": Input.SetKey(K(1), true); Frame(); Frame(); Input.SetKey(K(1), false); Frame(); break;
            // a[1] is the key and a[2] is the hold time in seconds. The key is released on one
            // extra frame afterwards.
            case "hold": Input.SetKey(K(1), true); Wait(F(2)); Input.SetKey(K(1), false); Frame(); break;
            case "loadout":
                EnterLobby();
                BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(Survivor);
                // Each number after the command is the variant for slot i-1. For example, "loadout
                // 1 0 2" sets slot 0 to 1, slot 1 to 0 and slot 2 to 2.
                for (int i = 1; i < a.Length; i++)
                    LocalUserManager.GetFirstLocalUser().userProfile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, i - 1, uint.Parse(a[i]));
                break;
            case "lobby": EnterLobby(); break;
            case "run": StartRun(); break;
            case "launch": EnterLobby(); PreGameController.instance?.StartLaunch(); Frame(); break; // the lobby's ready: the pod drops, nothing waits for it
            case "shield": StartRun().healthComponent.shield = F(1); Frame(); break; // shield on the body, as a shield item would give
            case "aim":
                StartRun();
                var aim = new Vector3(F(1), F(2), F(3)).normalized;
                CameraRigController rig = LocalUserManager.GetFirstLocalUser().cameraRigController;
                // Aim (1,0,0) gives yaw 90. Aim 0 1 1 normalizes to y≈0.707, which gives yaw 0 and
                // pitch -45, since the pitch is negative when looking up.
                rig.yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                rig.pitch = -Mathf.Asin(aim.y) * Mathf.Rad2Deg;
                Frame();
                break;
            case "spawn":
                CharacterBody player = StartRun();
                // The offset is taken from the player's feet, and the foe faces back along its
                // horizontal offset. For example, "spawn X 0 0 10" puts the foe 10 units along +z,
                // facing -z.
                CharacterMaster foe = new MasterSummon
                {
                    masterPrefab = MasterCatalog.FindMasterPrefab(a[1]),
                    position = player.footPosition + new Vector3(F(2), F(3), F(4)),
                    rotation = Quaternion.LookRotation(-new Vector3(F(2), 0f, F(4))),
                    teamIndexOverride = TeamIndex.Monster,
                }.Perform();
                foreach (var ai in foe.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false; // it stands still
                Frame();
                Out.WriteLine($"spawned {foe.GetBody().name} at {foe.GetBody().footPosition}");
                break;
            case "move":
                // Each axis is set by its sign, and zero releases both of its keys. No frame runs
                // here, so the keys stay held through later commands until changed.
                Input.SetKey(KeyCode.D, F(1) > 0f); Input.SetKey(KeyCode.A, F(1) < 0f);
                Input.SetKey(KeyCode.W, F(2) > 0f); Input.SetKey(KeyCode.S, F(2) < 0f);
                break;
            case "click": // a left click at screen point X Y, top-left origin as `hud` prints
                // Y is flipped to a bottom-left origin. For example, y=50 on a 1080-high screen
                // becomes 1030.
                Input.SetMousePosition(new Vector3(F(1), Screen.height - F(2), 0f));
                Input.SetKey(KeyCode.Mouse0, true); Frame(); Input.SetKey(KeyCode.Mouse0, false); Frame();
                break;
            case "point": Input.SetMousePosition(new Vector3(F(1), Screen.height - F(2), 0f)); Frame(); break; // the pointer over X Y (hover)
            case "fight": foreach (var ai in UnityEngine.Object.FindObjectsOfType<RoR2.CharacterAI.BaseAI>()) ai.enabled = true; break; // foes chase and strike
            case "status": Out.WriteLine(Status()); break;
            // Lines are printed and then cleared, so each hits command shows only what is new
            // since the last one.
            case "hits": foreach (string hit in Hits) Out.WriteLine(hit); Hits.Clear(); break;
            case "hud": foreach (GUI.Drawn draw in GUI.Recorded) Out.WriteLine("hud " + draw); break;
            // Only root transforms are listed.
            case "objects": // the scene's top-level objects whose name starts with the given text
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name.StartsWith(a[1])))
                    Out.WriteLine($"object {t.name} at {t.position}");
                break;
            case "quit": Application.Quit(); break;
            default: Out.WriteLine($"unknown command: {line}"); break;
        }
        // Returns false after a quit command, or after a quit requested during its frames.
        return !Application.QuitRequested;
    }

    /// <summary>From the title to the lobby, with the survivor chosen as a player would choose it.</summary>
    public void EnterLobby()
    {
        // Scene loading runs only from the title. In any other scene, only the body preference is
        // sent.
        if (Scene() == "title")
        {
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            // Waits up to 600 frames, 10 s of game time, for the local network user. If it never
            // appears, the method goes on anyway.
            for (int i = 0; i < 600 && LocalUserManager.GetFirstLocalUser()?.currentNetworkUser == null; i++) Frame();
        }
        // With no local user or network user, the preference is skipped without error.
        LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex(Survivor));
        Frame();
    }

    /// <summary>The run with the lobby's choice, once the body has left its pod and stands on the ground.</summary>
    public CharacterBody StartRun()
    {
        if (Run.instance == null)
        {
            EnterLobby();
            PreGameController.instance.StartLaunch();
        }
        // The pod opens when its passenger presses a button after landing, so the player taps jump.
        for (int i = 0; i < 3600 && !(Body() is { currentVehicle: null } b && b.characterMotor.isGrounded); i++)
        {
            // While the body is in a vehicle, jump is down for one frame in every 30 and up
            // otherwise. The loop gives up after 3600 frames, 60 s of game time.
            Input.SetKey(KeyCode.Space, Body() is { currentVehicle: not null } && i % 30 == 0);
            Frame();
        }
        // Releases jump so it does not stay held into the script's next command.
        Input.SetKey(KeyCode.Space, false);
        // This can be null if no body appeared before the limit.
        return Body();
    }

    public static CharacterBody Body() => LocalUserManager.GetFirstLocalUser()?.cachedBody;
    private static string Scene() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    public string Status()
    {
        // Times use two decimals, as the hit lines do.
        var text = new System.Text.StringBuilder($"status t={Time.time:0.00} scene={Scene()}");
        CharacterBody body = Body();
        if (body != null)
        {
            // Each state machine prints as its custom name and the type of its current state,
            // blank when no state is set.
            string states = string.Join(" ", body.GetComponents<EntityStateMachine>().Select(m => $"{m.customName}={m.state?.GetType().Name}"));
            SkillLocator s = body.skillLocator;
            // Lists the four slots in order; a missing slot prints as ":".
            states += " stocks=" + string.Join(" ", new[] { s.primary, s.secondary, s.utility, s.special }.Select(g => $"{g?.skillDef?.skillName}:{g?.stock}"));
            text.Append($" body={body.name} position={body.footPosition} velocity={body.characterMotor.velocity}" +
                        $" health={body.healthComponent.health:0.0}/{body.healthComponent.fullHealth:0} {states}{Marks(body)}");
        }
        // Only the Monster team is listed, and members without a body are skipped.
        foreach (TeamComponent foe in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            if (foe.body != null)
                text.Append($"\n  {foe.body.name} at {foe.body.footPosition} health={foe.body.healthComponent.health:0.0}/{foe.body.healthComponent.fullHealth:0}{Marks(foe.body)}");
        return text.ToString();
    }

    /// <summary>A body's stun, buffs and its AI's target, as `status` shows them.</summary>
    private static string Marks(CharacterBody b)
    {
        // Every buff index in the catalog is tested against the body, and names are listed in
        // index order.
        var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Where(i => b.HasBuff((BuffIndex)i)).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name).ToList();
        GameObject target = b.master?.GetComponent<RoR2.CharacterAI.BaseAI>()?.currentEnemy.gameObject;
        // Each part is added only when present, so an unmarked body adds an empty string.
        return (b.GetComponent<SetStateOnHurt>() is { isStunned: true } ? " stunned" : "") + (buffs.Count > 0 ? " buffs=" + string.Join(",", buffs) : "")
            + (target != null ? $" target={target.name}@{target.transform.position}" : "");
    }
}
