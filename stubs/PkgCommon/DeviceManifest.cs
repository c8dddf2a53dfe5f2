// Stand-in for the platform's package library (PkgCommon), which can't be had here: only what
// BuildOS calls. Its manifest (.dsm) is a text file: the package name on the first line, the
// package GUID on the second.
using System;
using System.IO;

namespace PkgCommon
{
    public class DeviceManifest
    {
        private readonly string name;

        public DeviceManifest(string name)
        {
            this.name = name;
        }

        public Guid GuidPackage { get; set; }

        public static DeviceManifest Read(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2)
                throw new FormatException("'" + path + "' is no package manifest");
            // new Guid throws on a second line that is no GUID.
            DeviceManifest manifest = new DeviceManifest(lines[0].Trim());
            manifest.GuidPackage = new Guid(lines[1].Trim());
            return manifest;
        }
    }
}
