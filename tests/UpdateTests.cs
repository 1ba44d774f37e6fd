/*
 * Updates through Updater.Run as Splash calls it, against the update server stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

[Collection("server")]
public class UpdateTests {
    [Fact]
    public void FreshInstallBuildsVerifiesAndSwitchesToANewFolder() {
        // Steps.Installed publishes the release as version 1 and lays an install, and before holds
        // the active folder name read from mivaro.current.
        string dir = Steps.Installed(Steps.Release(), 1), before = Steps.Current(dir); var log = new List<string>();
        string active = Steps.Run(dir, log);
        Assert.NotEqual(before, Steps.Current(dir));
        // Updater.Run returns the full path, under versions, of the folder that mivaro.current now
        // names.
        Assert.Equal(Path.Combine(dir, "versions", Steps.Current(dir)), active);
        Assert.True(File.Exists(Path.Combine(active, "data.zip")) && File.Exists(Path.Combine(active, "otclient.exe")));
        Assert.Contains("Atualizacao: 5 recurso(s)", log);
        Assert.Equal("Versao 1 - Iniciando o jogo...", log.Last());
    }

    [Fact]
    public void UpToDateInstallIsStartedAsItIs() {
        string dir = Steps.Installed(Steps.Release(), 1), active = Steps.Run(dir); var log = new List<string>();
        Assert.Equal(active, Steps.Run(dir, log));
        // Two folders remain, the installer's and the one the first run made, so the second run
        // added none.
        Assert.Equal(2, Steps.Versions(dir).Length);
        // The validation status is absent, so the second run went straight to starting the game.
        Assert.DoesNotContain("Validando nova versao...", log);
        Assert.Equal("Versao 1 - Iniciando o jogo...", log.Last());
    }

    [Fact]
    public void NewerReleaseDownloadsOnlyWhatChangedAndPrunesTheRest() {
        string dir = Steps.Installed(Steps.Release(), 1), first = Steps.Run(dir); var log = new List<string>();
        // Version 2 differs only in Tibia.dat, whose content gets a 2 after its name in Release.
        Steps.Publish(Steps.Release(changed: "data/things/860/Tibia.dat"), 2);
        string next = Steps.Run(dir, log);
        Assert.StartsWith("v2-", Path.GetFileName(next));
        Assert.Equal(Path.GetFileName(first), File.ReadAllText(Path.Combine(dir, "mivaro.previous")));
        Assert.Contains("Atualizacao: 1 recurso(s)", log);
        Assert.True(File.Exists(Path.Combine(next, "mivaro.version")) && File.Exists(Path.Combine(next, "mivaro.index")));
        // The installer's folder is gone; the active and previous ones stay, and no .part is left.
        Assert.Equal(2, Steps.Versions(dir).Length);
        // update-cache must still exist here, since GetFiles throws DirectoryNotFoundException
        // when the folder is missing.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update-cache")));
    }

    [Fact]
    public void PartialDownloadIsResumedWithARange() {
        string release = Steps.Release(), dir = Steps.Installed(release, 1); var log = new List<string>();
        byte[] spr = File.ReadAllBytes(Path.Combine(release, "data/things/860/Tibia.spr"));
        // The .part file is named by the uppercase hex SHA-256 of Tibia.spr, the same name the
        // cache uses for that object.
        string hash = Hash(spr), cache = Path.Combine(dir, "update-cache");
        Directory.CreateDirectory(cache);
        // Only the first 1000 bytes are written, as a download cut short would leave them.
        File.WriteAllBytes(Path.Combine(cache, hash + ".part"), spr.Take(1000).ToArray());
        Steps.Run(dir, log);
        Assert.Contains(log, m => m.StartsWith("Retomando download... "));
        // Status 206 is HTTP Partial Content, so the server log shows the object was requested
        // with a Range header rather than in full.
        Assert.Contains(File.ReadLines("/var/tmp/update-server/access.log"), l => l.Contains("obj-" + hash + ".bin") && l.Contains(" 206 "));
    }

    [Fact]
    public void RefusedReleasesLeaveTheActiveVersionAlone() {
        // The version line changed after signing.
        string dir = Steps.Installed(Steps.Release(), 1), manifest = Path.Combine(Steps.Www, "manifest.txt");
        // Replace targets the fixed text PRODUCAO, newline, 1, newline, which turns version 1 into
        // 2.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("PRODUCAO\n1\n", "PRODUCAO\n2\n"));
        Refused(dir, "Assinatura invalida.");
        // An older remote version.
        dir = Steps.Installed(Steps.Release(), 2); Steps.Publish(Steps.Release(), 1);
        Refused(dir, "Versao anterior ou conflitante recusada.");
        // An index whose bytes differ from the signed hash.
        dir = Steps.Installed(Steps.Release(), 1);
        // The fifth manifest line, index 4, completes the index file's name on the server.
        string index = Path.Combine(Steps.Www, "index-" + File.ReadAllLines(manifest)[4] + ".txt");
        File.WriteAllText(index, File.ReadAllText(index).Replace("MIVARO-INDEX-2", "MIVARO-INDEX-3"));
        Refused(dir, "SHA-256 do indice invalido.");
        // Missing required and unsafe names.
        Refused(Steps.Installed(Steps.Release(drop: "init.lua", add: "data/extra.txt"), 1), "Recurso obrigatorio ausente: init.lua");
        Refused(Steps.Installed(Steps.Release(add: "other/extra.txt"), 1), "Nome de recurso invalido.");
        // A failed download keeps the partial downloads of this index and drops the others.
        string release = Steps.Release(); dir = Steps.Installed(release, 1);
        // kept is named by the hash of init.lua from this release, while stale has a 64-character
        // name of A's not taken from this release's files.
        string cache = Path.Combine(dir, "update-cache"), kept = Hash(File.ReadAllBytes(Path.Combine(release, "init.lua"))) + ".part", stale = new string('A', 64) + ".part";
        Directory.CreateDirectory(cache); File.WriteAllText(Path.Combine(cache, kept), "ENC3"); File.WriteAllText(Path.Combine(cache, stale), "ENC3");
        // Deleting otclient.exe's object from the web root makes its download fail with HTTP 404.
        File.Delete(Path.Combine(Steps.Www, "obj-" + Hash(File.ReadAllBytes(Path.Combine(release, "otclient.exe"))) + ".bin"));
        Refused(dir, "The remote server returned an error: (404) Not Found.");
        Assert.True(File.Exists(Path.Combine(cache, kept)));
        Assert.False(File.Exists(Path.Combine(cache, stale)));
    }

    static void Refused(string dir, string message) {
        string current = Steps.Current(dir); int versions = Steps.Versions(dir).Length;
        // ThrowsAny accepts any exception type, so only the exact message decides the match.
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Steps.Run(dir)).Message);
        // After the failure, both the active folder and the number of version folders must be as
        // they were before the run.
        Assert.Equal(current, Steps.Current(dir));
        Assert.Equal(versions, Steps.Versions(dir).Length);
    }

    /// <summary>
    /// BitConverter gives pairs like AB-01, so removing the dashes yields 64 uppercase hex
    /// characters for the 32-byte digest, matching the .part and obj- names.
    /// </summary>
    static string Hash(byte[] b) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", ""); }
}
