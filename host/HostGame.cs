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

public sealed class HostGame
{
    public const float FrameTime = 1f / 60f;
    /// <summary>The libraries beside the mod whose stand-ins are in the host: BepInEx counts them as loaded plug-ins.</summary>
    private static readonly string[] Libraries =
        { R2API.ContentManagement.R2APIContentManager.PluginGUID, R2API.LanguageAPI.PluginGUID, R2API.PrefabAPI.PluginGUID };
    private const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

    public string Root { get; }
    public string PluginFolder { get; }
    public bool RealTime { get; set; }
    public TextWriter Out { get; set; } = System.Console.Out;
    private readonly BepInEx.Logging.ManualLogSource log = new("BepInEx");

    public HostGame(string root, string pluginBuild, bool riskOfOptions = true)
    {
        Root = Path.GetFullPath(root);
        PluginFolder = Path.Combine(Root, "BepInEx", "plugins", "HalJordanRoR2");
        Directory.CreateDirectory(PluginFolder);
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        foreach (string file in Directory.GetFiles(pluginBuild))
            File.Copy(file, Path.Combine(PluginFolder, Path.GetFileName(file)), true);
        EngineLoop.Reset();
        Paths.SetRoot(Root);
        Chainloader.PluginInfos.Clear();
        RiskOfOptions.ModSettingsManager.Pages.Clear();
        foreach (string guid in riskOfOptions ? Libraries.Append(RiskOfOptionsGuid) : Libraries)
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        RoR2Application.Boot(LoadPlugins);
    }

    /// <summary>BepInEx's chain loader: every BaseUnityPlugin with [BepInPlugin] under plugins/, on one manager object.</summary>
    private void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (string dll in Directory.GetFiles(Path.Combine(Root, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(dll); }
            catch (BadImageFormatException) { continue; } // a native library
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                                ?? Assembly.LoadFrom(dll);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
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
                Chainloader.PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }

    public void Frame() => EngineLoop.Frame(FrameTime);

    /// <summary>Runs frames for the given game time; in real time each frame waits for the wall clock.</summary>
    public void Wait(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)); i < n && !Application.QuitRequested; i++)
        {
            Frame();
            if (RealTime)
            {
                int ahead = (int)((i + 1) * FrameTime * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
        }
    }

    /// <summary>One script line; false once the game should stop.</summary>
    public bool Command(string line)
    {
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        KeyCode K(int i) => Enum.Parse<KeyCode>(a[i], true);
        switch (a[0])
        {
            case "wait": Wait(F(1)); break;
            case "press": Input.SetKey(K(1), true); Frame(); break;
            case "release": Input.SetKey(K(1), false); Frame(); break;
            case "tap": Input.SetKey(K(1), true); Frame(); Frame(); Input.SetKey(K(1), false); Frame(); break;
            case "hold": Input.SetKey(K(1), true); Wait(F(2)); Input.SetKey(K(1), false); Frame(); break;
            case "move":
                Input.SetKey(KeyCode.D, F(1) > 0f); Input.SetKey(KeyCode.A, F(1) < 0f);
                Input.SetKey(KeyCode.W, F(2) > 0f); Input.SetKey(KeyCode.S, F(2) < 0f);
                break;
            case "status": Out.WriteLine(Status()); break;
            case "hud": foreach (GUI.Drawn draw in GUI.Recorded) Out.WriteLine("hud " + draw); break;
            case "quit": Application.Quit(); break;
            default: Out.WriteLine($"unknown command: {line}"); break;
        }
        return !Application.QuitRequested;
    }

    public string Status() =>
        $"status t={Time.time:0.00} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}";
}
