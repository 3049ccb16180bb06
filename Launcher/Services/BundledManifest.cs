/*
 * Reads the manifest.json in the game folder through UpdateService's parser, so it gets the same
 * path checks, and compares versions as whole numbers.
 */
using System.IO;
using Launcher.Models;

namespace Launcher.Services
{
    // The manifest shipped with a full client, manifest.json in the game folder.
    public static class BundledManifest
    {
        public static PatchManifest Read(string gameDirectory, UpdateService updater)
        {
            string path = Path.Combine(gameDirectory, "manifest.json");
            if (!File.Exists(path)) return null;
            using (Stream stream = File.OpenRead(path))
                return updater.ReadManifest(stream);
        }

        public static bool IsNewer(string published, string version)
        {
            long p, v;
            // If either side is not a whole number the result is false; "13" over "12" is true, ""
            // over "12" false.
            return long.TryParse(published, out p) && long.TryParse(version, out v) && p > v;
        }
    }
}
