using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class UpdateTests
{
    [Fact]
    public void UpdateInstallsTheReleaseAndRegistersIt()
    {
        using (var rig = new Rig())
        {
            rig.Install();
            string version = Path.Combine(rig.Root, "versions", rig.Current);
            // Seed 1 rebuilds the same bytes that Install's default build 1 published.
            foreach (var file in Rig.Files(1)) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(version, file.Key)));
            Assert.Equal("1", File.ReadAllText(Path.Combine(rig.Root, "highest-build.txt")));
            // The root Medusa.exe is a copy of the setup, not the app.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Rig.Bin, "MedusaSetup.exe")), File.ReadAllBytes(Path.Combine(rig.Root, "Medusa.exe")));
            Assert.Contains("<value name=\"InstallLocation\"\ntype=\"string\">" + rig.Root + "</value>", Rig.Text(rig.Registry));
            Assert.Contains("TargetPath=" + Path.Combine(rig.Root, "Medusa.exe") + "\nArguments=--check\n", Rig.Text(Path.Combine(rig.Home, "Desktop/EMEVRA.lnk")));
            // The app started once, with no arguments, from the new version folder.
            Assert.StartsWith("started [] in " + version, Rig.Text(rig.AppLog));
        }
    }

    [Fact]
    public void NewerBuildWaitsForTheAppCopiesUnchangedFilesAndDownloadsChangedOnes()
    {
        using (var rig = new Rig())
        {
            rig.Install(); string old = rig.Current;
            // With the cache gone, unchanged files can only come from the old version folder; the
            // log is cleared so only this run counts.
            Directory.Delete(Path.Combine(rig.Root, "cache"), true); File.Delete(rig.Log);
            var files = Rig.Files(2); rig.Publish(files, 2);
            var app = Process.Start("sleep", "4");
            var setup = rig.Start(Path.Combine(rig.Download, "MedusaSetup.exe"), "--update --wait-pid " + app.Id, rig.Home);
            // The sleep runs 4 seconds, so at 2.5 seconds no log means the setup is still waiting.
            System.Threading.Thread.Sleep(2500); Assert.False(File.Exists(rig.Log));
            Rig.Wait(() => setup.HasExited, 90);
            Assert.NotEqual(old, rig.Current);
            Assert.Equal("2", File.ReadAllText(Path.Combine(rig.Root, "highest-build.txt")));
            Assert.True(File.Exists(Path.Combine(rig.Root, "versions", old, "data.bin")));
            // Seed 2 changes data.bin's first object, so it must be downloaded.
            Assert.True(rig.Logged("file=objects/" + ReleaseSite.Hash(files["data.bin"].Take(65536).ToArray())));
            // The app's bytes are the same in both builds. Its whole-file hash names its only
            // object only while it fits in 65536 bytes.
            Assert.False(rig.Logged("file=objects/" + ReleaseSite.Hash(files["Medusa.exe"])));
            // One start from the install and one from the update.
            Assert.Equal(2, File.ReadAllLines(rig.AppLog).Length);
        }
    }

    [Fact]
    public void SameReleaseDownloadsNothingAndRegistersAgain()
    {
        using (var rig = new Rig())
        {
            rig.Install(); File.Delete(rig.Log); File.Delete(rig.Registry); File.Delete(Path.Combine(rig.Home, "Desktop/EMEVRA.lnk"));
            rig.Run("--check");
            Assert.False(rig.Logged("file=objects/"));
            Assert.True(File.Exists(rig.Registry) && File.Exists(Path.Combine(rig.Home, "Desktop/EMEVRA.lnk")));
            // The check starts the app again even with nothing to download.
            Assert.Equal(2, File.ReadAllLines(rig.AppLog).Length);
        }
    }

    [Fact]
    public void RefusedReleasesLeaveTheCurrentVersion()
    {
        using (var rig = new Rig())
        {
            // Build 2 installed, so a later build 1 counts as stale.
            rig.Install(2); string current = rig.Current;
            void Refused(string reason)
            {
                File.Delete(rig.Log); rig.Run("--update", () => rig.Logged(reason));
                Assert.Equal(current, rig.Current);
            }
            rig.Publish(Rig.Files(3), 1); Refused("Сайт вернул устаревшее обновление.");
            // The "other" site signs with a newly made key, not the one in Key.
            rig.Publish(Rig.Files(3), 3, "other"); File.Copy(Path.Combine(rig.Home, "other/channel.json"), Path.Combine(rig.Home, "site/channel.json"), true);
            Refused("Подпись обновления не подтверждена.");
            var files = Rig.Files(4); rig.Publish(files, 3);
            // Zeros stored under the real digest, so the download's hash check fails.
            File.WriteAllBytes(Path.Combine(rig.Home, "site/objects", ReleaseSite.Hash(files["data.bin"].Take(65536).ToArray())), new byte[65536]);
            Refused("Файл повреждён при загрузке.");
            // A trailing dot, a trailing space and a backslash; the backslash gives its own
            // message.
            foreach (string name in new[] { "bad.", "bad ", "a\\b" })
            {
                // Build 3 stays newer than 2 because every earlier build 3 was refused.
                files = Rig.Files(5); files[name] = new byte[] { 1 }; rig.Publish(files, 3);
                Refused(name == "a\\b" ? "Некорректный путь в обновлении." : "Некорректный путь.");
            }
            files = Rig.Files(6); files.Remove("Medusa.exe"); rig.Publish(files, 3);
            Refused("В релизе отсутствует лаунчер.");
        }
    }

    [Fact]
    public void SecondSiteServesWhenTheFirstIsDown()
    {
        using (var rig = new Rig())
        {
            rig.Publish(Rig.Files(1), 1); rig.Serve();
            // Nothing listens on the first base's port, so that connection fails and the next site
            // is tried.
            rig.Sites = "http://localhost:" + Rig.FreePort() + "/ " + rig.Sites.Split(' ')[1] + " " + rig.Sites.Split(' ')[2];
            rig.Run("--update");
            Assert.True(File.Exists(Path.Combine(rig.Root, "versions", rig.Current, "data.bin")));
            Assert.True(rig.Logged("server=localhost file=channel.json") && rig.Logged("Network localhost ConnectFailure"));
        }
    }

    [Fact]
    public void StalledSiteTurnsToPartsAndFetchesADamagedPartAgain()
    {
        using (var rig = new Rig())
        {
            rig.Publish(Rig.Files(1), 1); rig.Serve(stall: true);
            rig.Run("--update");
            // Whole-file answers stall, so the setup times out and fetches in parts.
            Assert.True(rig.Logged("Network 127.0.0.1 Timeout") && rig.Logged("Small transfers file=objects/"), Rig.Text(rig.Log));
            string part = Directory.GetFiles(Path.Combine(rig.Root, "partial-cache"), "*.part", SearchOption.AllDirectories).First();
            // One flipped bit at byte 100 of a saved part.
            byte[] saved = File.ReadAllBytes(part), damaged = (byte[])saved.Clone(); damaged[100] ^= 1; File.WriteAllBytes(part, damaged);
            // These removals force a fresh install that reuses partial-cache.
            File.Delete(Path.Combine(rig.Root, "current.txt")); Directory.Delete(Path.Combine(rig.Root, "cache"), true);
            rig.Run("--update");
            Assert.True(File.Exists(Path.Combine(rig.Root, "current.txt")), Rig.Text(rig.Log));
            // The damaged part was fetched again and now equals the saved bytes.
            Assert.Equal(saved, File.ReadAllBytes(part));
        }
    }
}
