// Stand-in for the product's installer: records the command line it was started with on standard
// output and as one line appended to welmevo-installer.log in the temp folder, then exits.
using System;
using System.IO;

public static class Installer
{
    public static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "welmevo-installer.log"), line + Environment.NewLine);
    }
}
