/*
 * Snapshot sent to IProgress; verification fills only Status, File and Percent, while downloads
 * also fill byte counts and speed.
 */
namespace Launcher.Models
{
    public class UpdateProgress
    {
        public int Percent { get; set; }
        public string Status { get; set; }
        public string File { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public double BytesPerSecond { get; set; }
    }
}
