// Stand-in for the EMEVRA app that a release carries as Medusa.exe: it logs each start to
// local application data/EMEVRA/app.log, with its arguments and working folder, and ends.
using System;
using System.IO;

static class App
{
    static void Main(string[] args)
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EMEVRA");
        Directory.CreateDirectory(log);
        File.AppendAllText(Path.Combine(log, "app.log"), "started [" + string.Join(" ", args) + "] in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
