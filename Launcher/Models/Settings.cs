namespace Launcher.Models
{
    // Saved by the window as settings.json in %LOCALAPPDATA%\ZentatroPT\Launcher.
    public class Settings
    {
        public string GameDirectory { get; set; }
        /// <summary>
        /// A new Settings starts with this https address, which passes RequireHttps.
        /// </summary>
        public string ManifestUrl { get; set; } = "https://game-portal.example/patch/manifest.json";
    }
}
