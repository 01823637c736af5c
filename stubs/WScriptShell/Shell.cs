// Stand-in for Windows' shortcut COM object WScript.Shell, which Mono does not have: Interaction.CreateObject
// finds this class by its ProgId in a DLL beside the running exe. Save() writes the shortcut's values as text.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
}

public class Shortcut
{
    public string FullName, TargetPath, Arguments, WorkingDirectory, IconLocation;
    public void Save() { File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation }); }
}
