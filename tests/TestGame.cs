// Starts the game the way the host example does, in a fresh game folder, with no real-time pacing.
using System;
using System.IO;
using HalHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HalJordanRoR2.Tests;

internal static class TestGame
{
    public static HostGame Start(string root = null, bool riskOfOptions = true) =>
        new(root ?? Path.Combine(Path.GetTempPath(), "haltest-" + Guid.NewGuid().ToString("N")),
            Path.Combine(AppContext.BaseDirectory, "plugin"), riskOfOptions) { Out = TextWriter.Null };

    public static string Log(HostGame game) => File.ReadAllText(Path.Combine(game.Root, "BepInEx", "LogOutput.log"));
}
