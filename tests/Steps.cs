/*
 * What the tests share: the update server stand-in, started once through its serve script with its own
 * web root, and the steps a user takes: publish a release, lay an install, run a program in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public sealed class Server {
    public Server() { Steps.Sh("stubs/update-server/serve.sh " + Steps.Www); }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<Server> { }

internal static class Steps {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Www = Path.Combine(Path.GetTempPath(), "mivaro-tests", "www");
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
    static readonly string[] Files = { "init.lua", "data/things/860/Tibia.dat", "data/things/860/Tibia.spr", "data/images/clienticon.png", "modules/game_bot/mivaro_templates/a.cfg", "MivaroLauncher.exe", "otclient.exe", "libEGL.dll", "libGLESv2.dll", "d3dcompiler_47.dll" };

    /// <summary>Runs a bash command in the repository's root and asserts that it succeeds.</summary>
    internal static void Sh(string command) {
        var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"") { WorkingDirectory = Repo, UseShellExecute = false });
        p.WaitForExit(); Assert.Equal(0, p.ExitCode);
    }
    internal static string Temp() { string d = Path.Combine(Path.GetTempPath(), "mivaro-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>A release of the ten files Updater.Index requires: runtime files start with "MZ", the others with "ENC3".</summary>
    internal static string Release(string changed = "", string drop = "", string add = "") {
        string dir = Temp();
        foreach (string f in Files.Where(n => n != drop).Concat(add == "" ? new string[0] : new[] { add })) {
            string p = Path.Combine(dir, f); Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, (f.EndsWith(".exe") || f.EndsWith(".dll") ? "MZ" : "ENC3") + f + (f == changed ? "2" : "") + new string('.', 2000));
        }
        return dir;
    }
    internal static void Publish(string release, int version) { Sh("stubs/update-server/publish.sh " + release + " " + version + " " + Www); }
    internal static string Installed(string release, int version, string updater = "") {
        Publish(release, version); string dir = Temp(); Sh("stubs/install.sh " + dir + " " + Www + " " + updater); return dir;
    }
    internal static string Current(string dir) { return File.ReadAllText(Path.Combine(dir, "mivaro.current")); }
    internal static string[] Versions(string dir) { return Directory.GetDirectories(Path.Combine(dir, "versions")); }
    internal static string Run(string dir, List<string> log = null) { return Updater.Run(dir, (message, pct) => { if (log != null) log.Add(message); }); }

    internal static Process Start(string dir, string exe) {
        return Process.Start(new ProcessStartInfo("mono", exe) { WorkingDirectory = dir, UseShellExecute = false });
    }
    /// <summary>Ends every process whose command line names a file in dir, and tells whether there was one.</summary>
    internal static bool Kill(string dir) {
        bool any = false;
        foreach (string p in Directory.GetDirectories("/proc")) {
            int id; if (!int.TryParse(Path.GetFileName(p), out id) || id == Process.GetCurrentProcess().Id) continue;
            try { if (File.ReadAllText(p + "/cmdline").Contains(dir + "/")) { Process.GetProcessById(id).Kill(); any = true; } } catch (Exception) { }
        }
        return any;
    }
}
