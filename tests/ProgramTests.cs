/*
 * The programs as they are started: the launcher beside the client stand-in (L1), and the updater
 * exe under a display against the update server stand-in (U8, U9).
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[Collection("server")]
public class LauncherTests {
    [Fact]
    public void LauncherReturnsZeroWhileTheClientRunsAndTwoWhenItExits() {
        string dir = Job.Temp();
        foreach (string exe in new[] { "MivaroLauncher.exe", "otclient.exe" }) File.Copy(Path.Combine(Job.Bin, exe), Path.Combine(dir, exe));
        var clock = Stopwatch.StartNew(); var launcher = Job.Start(dir, "MivaroLauncher.exe");
        launcher.WaitForExit();
        Assert.Equal(0, launcher.ExitCode);
        Assert.True(clock.ElapsedMilliseconds >= 12000);
        Assert.True(Job.Kill(dir), "the client should still run");
        File.WriteAllText(Path.Combine(dir, "otclient.exe"), "#!/bin/sh\nexit 0\n");
        Job.Sh("chmod +x " + dir + "/otclient.exe");
        launcher = Job.Start(dir, "MivaroLauncher.exe"); launcher.WaitForExit();
        Assert.Equal(2, launcher.ExitCode);
    }
}

[Collection("server")]
public class UpdaterProgramTests {
    [Fact]
    public void UpdaterUpdatesThenStartsTheLauncherFromTheActiveFolder() {
        string release = Job.Temp();
        Job.Sh("cp -r stubs/release/. " + Path.Combine(Job.Bin, "MivaroLauncher.exe") + " " + Path.Combine(Job.Bin, "otclient.exe") + " " + release);
        string dir = Job.Installed(release, 1, Job.Bin);
        var updater = Job.Start(dir, "MivaroUpdater.exe");
        Assert.True(updater.WaitForExit(60000), "the updater should close once the launcher returns 0");
        string active = Path.Combine(dir, "versions", Job.Current(dir));
        Assert.True(File.Exists(Path.Combine(active, "MivaroLauncher.exe")));
        Assert.True(Job.Kill(active), "the client should run from the active folder");
    }

    [Fact]
    public void UpdaterRefusesWhileAClientRuns() {
        string dir = Job.Installed(Job.Release(), 1, Job.Bin), current = Job.Current(dir);
        Job.Sh("cp /bin/sleep " + dir + "/otclient");
        var client = Process.Start(new ProcessStartInfo(Path.Combine(dir, "otclient"), "60") { UseShellExecute = false });
        var updater = Job.Start(dir, "MivaroUpdater.exe");
        // The error dialog keeps the updater open, and nothing is updated.
        Assert.False(updater.WaitForExit(6000));
        Assert.Equal(current, Job.Current(dir));
        Assert.Single(Job.Versions(dir));
        updater.Kill(); client.Kill(); client.WaitForExit();
    }
}
