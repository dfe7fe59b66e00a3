// The self-test. HalAutoTest reads the game's command line, so the host is started in a process
// of its own with the flags, as a player starts it; --fast steps its frames without waiting.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace HalJordanRoR2.Tests;

public class SelfTestTests
{
    [Fact]
    public void AutotestOnlySelectRunsFromTheTitleThroughCharacterSelectAndQuits()
    {
        // A fresh temp folder per run keeps the host's game/BepInEx log and screenshots apart from
        // any other run.
        string root = Path.Combine(Path.GetTempPath(), "haltest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
        // The host DLL is taken from the test's output folder; --fast steps frames without
        // waiting, and the autotest is limited to the character select.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "HalHost.dll"), "--fast", "--hal-autotest-only=select" })
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        // Both pipes are drained asynchronously so a full output buffer cannot stall the child
        // before it exits.
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        // After 60 s the host and its child processes are killed, and the test fails.
        if (!host.WaitForExit(60000)) { host.Kill(true); Assert.Fail("the host did not quit"); }
        Assert.Equal(0, host.ExitCode);

        // The log sits under the working directory given to the host.
        string log = File.ReadAllText(Path.Combine(root, "game", "BepInEx", "LogOutput.log"));
        Assert.Contains("HALTEST select display: present=True, state SelectEntrance=True", log);
        Assert.Contains("HALTEST select display: state SelectIdle=True", log);
        Assert.DoesNotContain("timed out waiting for", log);
        Assert.DoesNotContain("no Skills tab found", log);
        // The select-only autotest must never start a run.
        Assert.DoesNotContain("run started", log);
        // Carriage returns are stripped so the expected last two log lines compare equal on
        // Windows line endings.
        Assert.EndsWith("HALTEST done\n[Info   :HalJordanRoR2] HALTEST player loadout restored", log.TrimEnd().Replace("\r", ""));
        // Exactly these six screenshots must exist; sorting with Order makes the check independent
        // of directory listing order.
        Assert.Equal(new[] { "01_character_select_entrance_drop", "02_character_select_entrance_blast", "03_character_select_entrance_smoke",
                             "04_character_select_pose", "05_character_select", "06_character_select_skills" },
            Directory.GetFiles(Path.Combine(root, "game", "BepInEx", "HalTest"), "*.png").Select(Path.GetFileNameWithoutExtension).Order());
    }
}
