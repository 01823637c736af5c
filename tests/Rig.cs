using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One fresh HOME, a download folder holding MedusaSetup.exe and the WScript.Shell stand-in, the release
// site stand-in, and MedusaSetup.exe under Mono on the Xvfb display, as its users run them.
public sealed class Rig : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new folder per rig, so no rig sees another's install, log or registry; tests also run one
    /// at a time.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "medusa-test-" + Guid.NewGuid().ToString("N"));
    public string Download => Path.Combine(Home, "download");
    public string Root => Path.Combine(Home, ".local/share/Programs/Medusa");
    public string Log => Path.Combine(Home, ".local/share/Medusa/logs/update.log");
    public string AppLog => Path.Combine(Home, ".local/share/EMEVRA/app.log");
    /// <summary>
    /// Mono's file-backed registry lives under HOME, so each rig gets its own Uninstall entry.
    /// </summary>
    public string Registry => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/medusa/values.xml");
    public string Current => File.ReadAllText(Path.Combine(Root, "current.txt"));
    public string Sites, Key;
    readonly List<Process> started = new List<Process>();
    int releases;

    public Rig()
    {
        Directory.CreateDirectory(Download);
        foreach (string file in new[] { "MedusaSetup.exe", "WScriptShell.dll" }) File.Copy(Path.Combine(Bin, file), Path.Combine(Download, file));
    }

    // The sample release: the app stand-in, the setup with the shell stand-in under _internal/assets/,
    // and a data file of several objects whose bytes follow the seed.
    public static Dictionary<string, byte[]> Files(int seed, bool assets = true)
    {
        // 200000 bytes cut into 65536-byte objects gives four: three full ones and one of 3392
        // bytes.
        var data = new byte[200000]; new Random(seed).NextBytes(data);
        var files = new Dictionary<string, byte[]> { { "Medusa.exe", File.ReadAllBytes(Path.Combine(Bin, "Medusa.exe")) }, { "data.bin", data } };
        if (assets) foreach (string file in new[] { "MedusaSetup.exe", "WScriptShell.dll" }) files["_internal/assets/" + file] = File.ReadAllBytes(Path.Combine(Bin, file));
        return files;
    }

    public string Publish(Dictionary<string, byte[]> files, long build, string site = "site")
    {
        string release = Path.Combine(Home, "release" + ++releases);
        foreach (var file in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(release, file.Key))); File.WriteAllBytes(Path.Combine(release, file.Key), file.Value); }
        string key = ReleaseSite.Publish(release, Path.Combine(Home, site), build, "1.0." + build);
        // Keeps the first key for good, so a release signed by another site's key fails the check.
        return Key = Key ?? key;
    }

    public static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    public void Serve(bool stall = false)
    {
        int port = FreePort();
        Start(Path.Combine(Bin, "ReleaseSite.exe"), "serve " + Path.Combine(Home, "site") + " " + port + (stall ? " stall" : ""), Home);
        // Polls until the server accepts connections, giving up after 20 seconds.
        Wait(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20);
        // Three bases on one server; it ignores the base, so all three "sites" share one folder.
        Sites = string.Join(" ", new[] { 1, 2, 3 }.Select(n => "http://127.0.0.1:" + port + "/" + n + "/"));
    }

    public Process Start(string exe, string arguments, string folder)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = folder };
        info.EnvironmentVariables["HOME"] = Home;
        // With these gone, data and config folders follow HOME, keeping every write inside the
        // rig.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME"); info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        if (Sites != null) info.EnvironmentVariables["MEDUSA_RELEASE_SITES"] = Sites;
        if (Key != null) info.EnvironmentVariables["MEDUSA_RELEASE_KEY"] = Key;
        Directory.CreateDirectory(folder);
        var process = Process.Start(info); started.Add(process); return process;
    }

    // Runs the setup and waits for it to close itself; with until, ends it once until holds.
    public void Run(string arguments, Func<bool> until = null, string exe = null, string folder = null)
    {
        var process = Start(exe ?? Path.Combine(Download, "MedusaSetup.exe"), arguments, folder ?? Home);
        // Wait fails the test after 90 seconds, so a hung setup ends here.
        Wait(() => process.HasExited || (until != null && until()), 90);
        // Only a run cut short by until is killed; otherwise it has already exited.
        if (until != null && !process.HasExited) process.Kill();
        process.WaitForExit();
    }

    /// <summary>
    /// The server starts once and reads the site folder on each request, so later publishes show
    /// without a restart.
    /// </summary>
    public void Install(int build = 1, bool assets = true) { Publish(Files(build, assets), build); if (Sites == null) Serve(); Run("--update"); Assert.True(File.Exists(Path.Combine(Root, "current.txt")), Text(Log)); }

    public static string Text(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
    public bool Logged(string text) => Text(Log).Contains(text);

    public static void Wait(Func<bool> condition, int seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!condition()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); Thread.Sleep(200); }
    }

    // xdotool on the Xvfb display: the newest window named EMEVRA (a message box stands above the form).
    public static string Xdotool(string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output.Trim();
    }
    public static string Windows() => Xdotool("search --name ^EMEVRA$");
    public static void Answer(string keys, int windows)
    {
        // Waits for exactly that many windows, then half a second before sending keys; the last
        // one listed is the newest.
        Wait(() => Windows().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length == windows, 30); Thread.Sleep(500);
        Xdotool("windowfocus " + Windows().Split('\n').Last() + " key " + keys);
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process is already gone.
        foreach (var process in started) try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
