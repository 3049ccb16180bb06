/*
 * Data shapes read from the JSON patch manifest: a version string and files, each with a relative
 * path, byte size and SHA-256 hash.
 */
using System.Collections.Generic;

namespace Launcher.Models
{
    // {"Version":"12","Files":[{"Path":"game.exe","Size":1234,"Hash":"<SHA-256 in hex>"}]}
    public class PatchManifest
    {
        public string Version { get; set; }
        public List<PatchFile> Files { get; set; }
    }

    public class PatchFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
    }
}
