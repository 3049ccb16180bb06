/*
 * Holds the launcher's settings; RequireHttps throws InvalidOperationException unless a URL parses
 * as absolute with the https scheme.
 */
using System;

namespace Launcher.Models
{
    public class LauncherConfiguration
    {
        public string Title { get; set; }
        public string ManifestUrl { get; set; }
        public string GameExecutable { get; set; }
        public string GameArguments { get; set; }
        public string WebsiteUrl { get; set; }

        public static void RequireHttps(string url)
        {
            Uri uri;
            // Relative or malformed URLs fail TryCreate and are refused the same way as http ones.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("O endereço de atualização precisa usar HTTPS: " + url);
        }
    }
}
