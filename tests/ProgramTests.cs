/*
 * The programs as they are started: the launcher beside the client stand-in, and the updater
 * exe under a display against the update server stand-in.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Tests in this collection share one Server fixture, so serve.sh runs once before them, and xUnit
/// does not run them in parallel with each other.
/// </summary>
[Collection("server")]
public class LauncherTests {
    [Fact]
    public void LauncherReturnsZeroWhileTheClientRunsAndTwoWhenItExits() {
        string dir = Steps.Temp();
        foreach (string exe in new[] { "MivaroLauncher.exe", "otclient.exe" }) File.Copy(Path.Combine(Steps.Bin, exe), Path.Combine(dir, exe));
        // The stopwatch starts just before the launcher, so the 12 s check below measures the
        // launcher's whole run.
        var clock = Stopwatch.StartNew(); var launcher = Steps.Start(dir, "MivaroLauncher.exe");
        launcher.WaitForExit();
        Assert.Equal(0, launcher.ExitCode);
        Assert.True(clock.ElapsedMilliseconds >= 12000);
        // Kill returns true only if some process whose command line names a file in dir was found,
        // so this requires the client to outlive the launcher, and it also ends that client before
        // the second run.
        Assert.True(Steps.Kill(dir), "the client should still run");
        // The client is replaced with a shell script that exits at once, and the launcher must
        // then return 2 instead of 0.
        File.WriteAllText(Path.Combine(dir, "otclient.exe"), "#!/bin/sh\nexit 0\n");
        Steps.Sh("chmod +x " + dir + "/otclient.exe");
        launcher = Steps.Start(dir, "MivaroLauncher.exe"); launcher.WaitForExit();
        Assert.Equal(2, launcher.ExitCode);
    }
}

[Collection("server")]
public class UpdaterProgramTests {
    [Fact]
    public void UpdaterUpdatesThenStartsTheLauncherFromTheActiveFolder() {
        string release = Steps.Temp();
        Steps.Sh("cp -r stubs/release/. " + Path.Combine(Steps.Bin, "MivaroLauncher.exe") + " " + Path.Combine(Steps.Bin, "otclient.exe") + " " + release);
        string dir = Steps.Installed(release, 1, Steps.Bin);
        var updater = Steps.Start(dir, "MivaroUpdater.exe");
        // Splash closes once the launcher exits with code zero or 20 s after the update ends, so
        // 60 s leaves room for the update itself.
        Assert.True(updater.WaitForExit(60000), "the updater should close once the launcher returns 0");
        string active = Path.Combine(dir, "versions", Steps.Current(dir));
        Assert.True(File.Exists(Path.Combine(active, "MivaroLauncher.exe")));
        Assert.True(Steps.Kill(active), "the client should run from the active folder");
    }

    [Fact]
    public void UpdaterRefusesWhileAClientRuns() {
        string dir = Steps.Installed(Steps.Release(), 1, Steps.Bin), current = Steps.Current(dir);
        // A copy of sleep named otclient makes Process.GetProcessesByName("otclient") find a
        // process in Splash.Work, which throws before Updater.Run is called.
        Steps.Sh("cp /bin/sleep " + dir + "/otclient");
        var client = Process.Start(new ProcessStartInfo(Path.Combine(dir, "otclient"), "60") { UseShellExecute = false });
        var updater = Steps.Start(dir, "MivaroUpdater.exe");
        // The error dialog keeps the updater open, and nothing is updated.
        Assert.False(updater.WaitForExit(6000));
        Assert.Equal(current, Steps.Current(dir));
        Assert.Single(Steps.Versions(dir));
        // The updater is killed because its error dialog waits for a click and never closes by
        // itself.
        updater.Kill(); client.Kill(); client.WaitForExit();
    }
}
