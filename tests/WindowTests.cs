using System.IO;
using Xunit;

public class WindowTests
{
    static void TypeAndInstall(string folder)
    {
        string window = Rig.Windows();
        // Fixed form coordinates: the folder field, then the install button. Ctrl+A replaces the
        // earlier text.
        Rig.Xdotool("mousemove --window " + window + " 200 242 click 1 key ctrl+a type \"" + folder + "\"");
        Rig.Xdotool("mousemove --window " + window + " 290 327 click 1");
    }

    [Fact]
    public void WindowRefusesRootAndForeignFolderThenInstallsIntoTheTypedOne()
    {
        using (var rig = new Rig())
        {
            rig.Publish(Rig.Files(1), 1); rig.Serve();
            string foreign = Path.Combine(rig.Home, "foreign"), chosen = Path.Combine(rig.Home, "new place");
            Directory.CreateDirectory(foreign); File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
            var setup = rig.Start(Path.Combine(rig.Download, "MedusaSetup.exe"), "", rig.Home);
            Rig.Wait(() => Rig.Windows() != "", 30);
            TypeAndInstall("/"); Rig.Wait(() => rig.Logged("Выбери отдельную папку для EMEVRA."), 30);
            TypeAndInstall(foreign); Rig.Wait(() => rig.Logged("Выбери пустую папку или папку установленной EMEVRA."), 30);
            // The refused folder still holds only notes.txt.
            Assert.Single(Directory.GetFileSystemEntries(foreign));
            TypeAndInstall(chosen); Rig.Wait(() => File.Exists(Path.Combine(chosen, "current.txt")), 60);
            Assert.Equal("EMEVRA installation v1", File.ReadAllText(Path.Combine(chosen, "emevra-install.txt")));
            Assert.True(File.Exists(Path.Combine(chosen, "versions", File.ReadAllText(Path.Combine(chosen, "current.txt")), "Medusa.exe")));
            Rig.Wait(() => File.Exists(rig.Registry), 30); System.Threading.Thread.Sleep(1000);
            Assert.Contains(">" + chosen + "<", Rig.Text(rig.Registry));
            // The same button, pressed after the install, ends the setup and starts the app.
            Rig.Xdotool("mousemove --window " + Rig.Windows() + " 290 327 click 1");
            Rig.Wait(() => setup.HasExited && File.Exists(rig.AppLog), 30);
        }
    }

    [Fact]
    public void StarterHandsOffToTheInstalledSetupOrChecksItself()
    {
        using (var rig = new Rig())
        {
            rig.Install(); File.Delete(rig.AppLog);
            string version = Path.Combine(rig.Root, "versions", rig.Current);
            // The root copy of the setup hands off to the one in the installed version.
            rig.Run("--check", exe: Path.Combine(rig.Root, "Medusa.exe"));
            Rig.Wait(() => File.Exists(rig.AppLog), 60);
            // Mono's programs folder is the working folder, which the hand-off sets to the setup's own.
            Assert.True(File.Exists(Path.Combine(version, "_internal/assets/EMEVRA/EMEVRA.lnk")));

            // Build 2 has no assets, so the version folder holds no setup and the starter checks
            // on its own.
            rig.Install(2, assets: false); File.Delete(rig.AppLog);
            // CreateObject finds the shell class only in a DLL beside the running exe.
            File.Copy(Path.Combine(Rig.Bin, "WScriptShell.dll"), Path.Combine(rig.Root, "WScriptShell.dll"));
            // The shortcut lands under the working folder, the programs folder on Mono.
            rig.Run("--check", exe: Path.Combine(rig.Root, "Medusa.exe"), folder: Path.Combine(rig.Home, "starter"));
            Assert.True(File.Exists(rig.AppLog) && File.Exists(Path.Combine(rig.Home, "starter/EMEVRA/EMEVRA.lnk")));
        }
    }

    [Fact]
    public void UninstallRemovesNothingOnNoAndEverythingOnYes()
    {
        using (var rig = new Rig())
        {
            rig.Install(assets: false);
            // The programs shortcut sits under HOME because the uninstall starts with HOME as its
            // working folder.
            string session = Path.Combine(rig.Home, ".local/share/Medusa/session.dpapi"), desktop = Path.Combine(rig.Home, "Desktop/EMEVRA.lnk"), programs = Path.Combine(rig.Home, "EMEVRA/EMEVRA.lnk");
            File.WriteAllText(session, "secret");
            var asking = rig.Start(Path.Combine(rig.Root, "Medusa.exe"), "--uninstall", rig.Home);
            // Two windows, the form and the question; Tab moves to the second button, refusing.
            Rig.Answer("Tab Return", 2); Rig.Wait(() => asking.HasExited, 30);
            Assert.True(File.Exists(Path.Combine(rig.Root, "current.txt")) && File.Exists(desktop) && File.Exists(programs) && File.Exists(rig.Registry) && File.Exists(session));

            asking = rig.Start(Path.Combine(rig.Root, "Medusa.exe"), "--uninstall", rig.Home);
            Rig.Answer("Return", 2); Rig.Wait(() => asking.HasExited, 30);
            // After agreeing, one more window remains to be acknowledged.
            Rig.Answer("Return", 1);
            Rig.Wait(() => !Directory.Exists(rig.Root), 30);
            Assert.False(File.Exists(desktop) || File.Exists(programs) || File.Exists(rig.Registry) || File.Exists(session));
        }
    }

    [Fact]
    public void CleanupRemovesALinkedFolderOnlyAsALink()
    {
        using (var rig = new Rig())
        {
            string outside = Path.Combine(rig.Home, "outside");
            Directory.CreateDirectory(outside); File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
            Directory.CreateDirectory(Path.Combine(rig.Root, "versions"));
            // A symbolic link inside versions that points outside the install.
            System.Diagnostics.Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(rig.Root, "versions/linked") + "\"").WaitForExit();
            var cleanup = rig.Start(Path.Combine(rig.Download, "MedusaSetup.exe"), "--cleanup", rig.Home);
            Rig.Answer("Return", 1); Rig.Wait(() => cleanup.HasExited, 30);
            Assert.False(Directory.Exists(rig.Root));
            // Removing the link left the linked folder's file alone.
            Assert.Equal("keep", File.ReadAllText(Path.Combine(outside, "keep.txt")));
        }
    }
}
