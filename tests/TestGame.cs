// Starts the game the way the host example does, in a fresh game folder, with no real-time pacing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HalHost;
using RoR2;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HalJordanRoR2.Tests;

internal static class TestGame
{
    public static HostGame Start(string root = null, bool riskOfOptions = true) =>
        new(root ?? Path.Combine(Path.GetTempPath(), "haltest-" + Guid.NewGuid().ToString("N")),
            Path.Combine(AppContext.BaseDirectory, "plugin"), riskOfOptions) { Out = TextWriter.Null };

    public static string Log(HostGame game) => File.ReadAllText(Path.Combine(game.Root, "BepInEx", "LogOutput.log"));

    public static CharacterBody Player => HostGame.Body();
    public static RingPowerController Ring => Player.GetComponent<RingPowerController>();
    public static CharacterBody[] Foes() => TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).ToArray();

    // Plays the commands and returns the damage the game reported meanwhile.
    public static List<DamageReport> Play(HostGame game, params string[] commands)
    {
        var hits = new List<DamageReport>();
        Action<DamageReport> add = hits.Add;
        GlobalEventManager.onServerDamageDealt += add;
        try { foreach (string command in commands) game.Command(command); }
        finally { GlobalEventManager.onServerDamageDealt -= add; }
        return hits;
    }
}
