using System;
using System.IO;

namespace Launcher.Services
{
    public static class SafePath
    {
        // The full path of relative inside root; a rooted path or one that leaves root is refused.
        public static string Resolve(string root, string relative)
        {
            // Checked first, because Combine drops root when given a rooted path.
            if (Path.IsPathRooted(relative))
                throw new InvalidDataException("Caminho absoluto não permitido: " + relative);
            // The trailing separator keeps a sibling such as "root2" from passing the prefix check
            // for "root".
            string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(folder, relative));
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Caminho fora da pasta do cliente: " + relative);
            return full;
        }
    }
}
