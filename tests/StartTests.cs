/*
 * Three tests each start a fresh game through TestGame and check what the plugin left behind: log
 * lines, catalog entries, the config file and the Risk of Options settings page. Two of them pass
 * game.Root back into TestGame.Start, so a config file edited between the two starts is the one
 * read on the second start.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RoR2;
using Xunit;

namespace HalJordanRoR2.Tests;

public class StartTests
{
    [Fact]
    public void LoadRegistersTheSurvivorAndItsStates()
    {
        var game = TestGame.Start();
        game.Wait(0.5f);
        string log = TestGame.Log(game);
        Assert.Contains("Sound effects mixer ready: 44100 Hz stereo", log);
        Assert.Contains("Green Lantern loadouts: primary=2, secondary=4, special=7", log);
        Assert.Contains("Green Lantern registered: renderers=", log);
        Assert.Contains("lantern=yes", log);
        BodyIndex body = BodyCatalog.FindBodyIndex(GreenLanternSurvivor.BodyName);
        Assert.NotEqual(BodyIndex.None, body);
        // Assert.Same requires the catalog's prefab to be the very object held by the survivor
        // def, not an equal copy.
        Assert.Same(BodyCatalog.GetBodyPrefab(body), GreenLanternTheme.GreenLanternDef.bodyPrefab);
        Assert.Equal("Body", Plugin.RingChargeSkillDef.activationStateMachineName);
        // The skill must start RingChargeState on the "Body" state machine.
        Assert.Equal(typeof(RingChargeState), Plugin.RingChargeSkillDef.activationState.stateType);
        foreach (var state in new[] { typeof(RingChargeState), typeof(RingFlightState), typeof(RingLaunchState) })
            Assert.Contains(state, EntityStateCatalog.allStateTypes);
        Assert.Equal("title", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void ConfigFileHoldsEveryEntryAndAnEditIsUsedOnTheNextStart()
    {
        var game = TestGame.Start();
        string cfg = Path.Combine(game.Root, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg");
        string text = File.ReadAllText(cfg);
        // Each static non-public property of RingConfig is read as a ConfigEntryBase, so an entry
        // added there is checked here without changing the test.
        foreach (PropertyInfo entry in typeof(RingConfig).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
        {
            var definition = ((ConfigEntryBase)entry.GetValue(null)).Definition;
            Assert.Contains($"[{definition.Section}]", text);
            Assert.Contains($"{definition.Key} = ", text);
        }
        Assert.Equal("GreenLanternPod", GreenLanternTheme.GreenLanternDef.bodyPrefab.GetComponent<CharacterBody>().preferredPodPrefab.name);

        // Turning Green Drop Pod off and restarting in the same folder should switch the preferred
        // pod from GreenLanternPod to the stock SurvivorPod.
        File.WriteAllText(cfg, text.Replace("Green Drop Pod = true", "Green Drop Pod = false"));
        game = TestGame.Start(game.Root);
        Assert.False(RingConfig.GreenPod.Value);
        Assert.Equal("SurvivorPod", GreenLanternTheme.GreenLanternDef.bodyPrefab.GetComponent<CharacterBody>().preferredPodPrefab.name);
    }

    [Fact]
    public void SettingsPageOnlyWithRiskOfOptions()
    {
        var game = TestGame.Start();
        var page = ModSettingsManager.Pages[MyPluginInfo.PLUGIN_GUID];
        Assert.StartsWith("Green Lantern (Hal Jordan).", page.Description);
        Assert.NotNull(page.Icon);
        // This count must change whenever an option is added to or removed from the page.
        Assert.Equal(13, page.Options.Count);
        Assert.Contains(page.Options, o => o.ConfigEntry == RingConfig.DodgeKey);

        // Without it the config still works: a key edited in the file is the one used.
        string cfg = Path.Combine(game.Root, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg");
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Dodge Key = LeftAlt", "Dodge Key = V"));
        // Restarts in the same folder without Risk of Options, which must leave no page while the
        // edited key V is still read.
        TestGame.Start(game.Root, riskOfOptions: false);
        Assert.False(ModSettingsManager.Pages.ContainsKey(MyPluginInfo.PLUGIN_GUID));
        Assert.Equal(UnityEngine.KeyCode.V, RingConfig.DodgeKey.Value.MainKey);
    }
}
