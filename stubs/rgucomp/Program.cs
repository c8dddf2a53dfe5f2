// Stand-in for the platform's registry compiler rgucomp.exe, a Windows program that can't be had
// here. The binary hive format is not rebuilt: a .hv holds the registry text that would go into it,
// comments (;) and blank lines dropped, and "IF NAME" ... "ENDIF" blocks kept only when the
// environment variable NAME is set. It works in the folder that _FLATRELEASEDIR names.
//   rgucomp -b  compiles boot.rgu into boot.hv.
//   rgucomp     unpacks Packages/packages.cab.pkg into registry/ with Debian's gcab, then compiles
//               registry/<guid>.rgu for each GUID of packages.sof, in its order: keys under
//               HKEY_CURRENT_USER into user.hv, all others into default.hv.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Rgucomp
{
    static class Program
    {
        static int Main(string[] args)
        {
            string dir = Environment.GetEnvironmentVariable("_FLATRELEASEDIR") ?? ".";
            bool boot = args.Length > 0 && args[0] == "-b";
            string cab = Path.Combine(dir, "Packages/packages.cab.pkg");
            string sof = Path.Combine(dir, "packages.sof");
            string bootRgu = Path.Combine(dir, "boot.rgu");
            foreach (string input in boot ? new[] { bootRgu } : new[] { cab, sof })
                if (!File.Exists(input))
                {
                    Console.WriteLine("'" + input + "' missing!");
                    return 1;
                }

            if (boot)
            {
                List<string> hive = new List<string>();
                Compile(bootRgu, hive, hive);
                File.WriteAllLines(Path.Combine(dir, "boot.hv"), hive);
                return 0;
            }

            string registry = Path.Combine(dir, "registry");
            Console.WriteLine("Unpacking " + cab + " into " + registry);
            Directory.CreateDirectory(registry);
            Process gcab = Process.Start(new ProcessStartInfo("gcab", "-x -C \"" + registry + "\" \"" + cab + "\"") { UseShellExecute = false });
            gcab.WaitForExit();
            if (gcab.ExitCode != 0)
                return gcab.ExitCode;

            List<string> others = new List<string>();
            List<string> user = new List<string>();
            byte[] records = File.ReadAllBytes(sof);
            byte[] id = new byte[16];
            for (int i = 0; i + 16 <= records.Length; i += 16)
            {
                Array.Copy(records, i, id, 0, 16);
                string rgu = Path.Combine(registry, new Guid(id) + ".rgu");
                if (File.Exists(rgu))
                    Compile(rgu, others, user);
            }
            File.WriteAllLines(Path.Combine(dir, "default.hv"), others);
            File.WriteAllLines(Path.Combine(dir, "user.hv"), user);
            return 0;
        }

        // Adds the registry text of rgu to the hives: each key under HKEY_CURRENT_USER, with its
        // values, to user; all else to others.
        static void Compile(string rgu, List<string> others, List<string> user)
        {
            Console.WriteLine("Compiling " + rgu);
            List<string> hive = others;
            int depth = 0, skipFrom = 0; // skipFrom: the depth of the outermost IF whose NAME is unset
            foreach (string text in File.ReadAllLines(rgu))
            {
                string line = text.Trim();
                if (line.StartsWith("IF "))
                {
                    depth++;
                    if (skipFrom == 0 && Environment.GetEnvironmentVariable(line.Substring(3).Trim()) == null)
                        skipFrom = depth;
                }
                else if (line == "ENDIF")
                {
                    if (skipFrom == depth)
                        skipFrom = 0;
                    depth--;
                }
                else if (skipFrom == 0 && line != "" && !line.StartsWith(";"))
                {
                    if (line.StartsWith("["))
                        hive = line.StartsWith("[HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase) ? user : others;
                    hive.Add(line);
                }
            }
        }
    }
}
