/*
 * Attaches a MediaPlayer to a VideoDrawing shown through the given Image and reacts to its events:
 * on open the drawing takes the video's natural size, at the end playback restarts from zero, and
 * a failure sets Failed. A per-frame rendering hook counts the times the playback position
 * changes, which yields Frames. Dispose detaches each handler it attached, including the static
 * Rendering one, and closes the player.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher.Services
{
    // The window's background video: WPF's MediaPlayer drawn into the Image the window hands it, muted at start, looping.
    public sealed class VideoBackground : IDisposable
    {
        private readonly MediaPlayer player = new MediaPlayer();
        private readonly VideoDrawing drawing;
        /// <summary>
        /// Starts at MinValue so the first rendered position, even zero, counts as a frame.
        /// </summary>
        private TimeSpan shown = TimeSpan.MinValue;

        public VideoBackground(Image image, string uri)
        {
            // A 16 by 9 rectangle is used until Opened sets the video's natural size.
            drawing = new VideoDrawing { Player = player, Rect = new Rect(0, 0, 16, 9) };
            image.Source = new DrawingImage(drawing);
            Muted = player.IsMuted = true;
            player.MediaOpened += Opened;
            player.MediaEnded += Ended;
            player.MediaFailed += FailedMedia;
            CompositionTarget.Rendering += Rendering;
            player.Open(new Uri(uri));
        }

        public bool Muted { get; private set; }
        public bool NativeMuted { get { return player.IsMuted; } }
        public int AudioTracks { get { return player.HasAudio ? 1 : 0; } }
        public long Frames { get; private set; }
        public bool Failed { get; private set; }
        public long Time { get { return (long)player.Position.TotalMilliseconds; } }
        /// <summary>
        /// Zero until the duration is known, such as before the media opens.
        /// </summary>
        public long Length { get { return player.NaturalDuration.HasTimeSpan ? (long)player.NaturalDuration.TimeSpan.TotalMilliseconds : 0; } }

        public void Play() { player.Play(); }
        public void Pause(bool pause) { if (pause) player.Pause(); else player.Play(); }
        public void ToggleMute() { Muted = player.IsMuted = !Muted; }
        public void Seek(long milliseconds) { player.Position = TimeSpan.FromMilliseconds(milliseconds); }

        private void Opened(object sender, EventArgs e)
        {
            drawing.Rect = new Rect(0, 0, player.NaturalVideoWidth, player.NaturalVideoHeight);
        }

        private void Ended(object sender, EventArgs e)
        {
            player.Position = TimeSpan.Zero;
            player.Play();
        }

        private void FailedMedia(object sender, ExceptionEventArgs e) { Failed = true; }

        private void Rendering(object sender, EventArgs e)
        {
            TimeSpan position = player.Position;
            if (position != shown) { shown = position; Frames++; }
        }

        public void Dispose()
        {
            // Rendering is a static event, so leaving it attached would keep this instance alive
            // and counting after disposal.
            CompositionTarget.Rendering -= Rendering;
            player.MediaOpened -= Opened;
            player.MediaEnded -= Ended;
            player.MediaFailed -= FailedMedia;
            player.Close();
        }
    }
}
