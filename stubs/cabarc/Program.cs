// Stand-in for the platform's cabinet maker cabarc.exe, a Windows program that can't be had here.
// "cabarc n CABINET PATTERN" makes CABINET, creating its folder if missing, from the files that
// match PATTERN (a folder plus a wildcard), handing the work on to Debian's gcab. Paths take '/'.
using System;
using System.Diagnostics;
using System.IO;

namespace Cabarc
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "n")
            {
                Console.WriteLine("usage: cabarc n CABINET PATTERN");
                return 1;
            }
            string folder = Path.GetDirectoryName(args[2]);
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(args[2])) : new string[0];
            if (files.Length == 0)
            {
                Console.WriteLine("No file matches '" + args[2] + "'!");
                return 1;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
            Console.WriteLine("Creating " + args[1] + ": " + string.Join(", ", files));

            Process gcab = Process.Start(new ProcessStartInfo("gcab", "-c -n \"" + args[1] + "\" \"" + string.Join("\" \"", files) + "\"") { UseShellExecute = false });
            gcab.WaitForExit();
            return gcab.ExitCode;
        }
    }
}
