// Stand-in exe: takes the place of every installer and program that the installer and updater
// start (VC++ runtime, anti-cheat installer, client installer, full update installer,
// R0对战平台.exe, R0Guard.exe). It appends its own file name and arguments as a line to
// started.log beside itself and exits 0.
using System.IO;
using System.Reflection;

static class StubExe
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string line = Path.GetFileName(self) + (args.Length > 0 ? " " + string.Join(" ", args) : "");
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "started.log"), line + "\n");
        return 0;
    }
}
