/*
 * xUnit tests run UpdateService, BundledManifest, LauncherSession and SafePath against a fake HTTP
 * handler that serves files from a temporary folder and records each requested path. Each test
 * instance gets its own server folder and game folder, and Updater builds a service bound to both
 * through a caller-owned HttpClient. Tests publish a manifest, install some files, run one
 * operation, then check the requests made, what is on disk and which exception surfaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Models;
using Launcher.Services;
using Xunit;

namespace Launcher.Tests
{
    // Answers https://patch.test/<path> from a folder, as the patch server would, and notes what was asked.
    class FolderHandler : HttpMessageHandler
    {
        /// <summary>
        /// A fresh temporary folder per handler; requests are answered from it by URL path.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Kept in request order, which tests compare exactly.
        /// </summary>
        public readonly List<string> Asked = new List<string>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The leading slash is trimmed so the path combines under Root; /data/map.bin maps to
            // Root/data/map.bin.
            string path = Path.Combine(Root, request.RequestUri.AbsolutePath.TrimStart('/'));
            Asked.Add(request.RequestUri.AbsolutePath);
            // An absent file answers 404, which EnsureSuccessStatusCode turns into an exception.
            return Task.FromResult(File.Exists(path) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(File.OpenRead(path)) } : new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        // Serves files and a manifest; the manifest may list other contents than those served.
        public void Publish(Dictionary<string, string> listed, Dictionary<string, string> served = null)
        {
            // When served is given its contents are written instead, so the manifest can describe
            // files that are absent or differ.
            foreach (var file in served ?? listed)
            {
                string path = Path.Combine(Root, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
            File.WriteAllText(Path.Combine(Root, "manifest.json"), Manifest(listed));
        }

        public static string Manifest(Dictionary<string, string> files)
        {
            // Size is the UTF-8 byte count and Hash the uppercase hex SHA-256 of each value, which
            // matches what Matches computes for the same text written to disk by WriteAllText.
            return "{\"Version\":\"12\",\"Files\":[" + string.Join(",", files.Select(f => "{\"Path\":\"" + f.Key + "\",\"Size\":" + Encoding.UTF8.GetByteCount(f.Value)
                + ",\"Hash\":\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))) + "\"}")) + "]}";
        }
    }

    class Reported : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Does nothing by default, so a test sets only the reaction it needs.
        /// </summary>
        public Action<UpdateProgress> Seen = p => { };
        public void Report(UpdateProgress value) { Seen(value); }
    }

    public class LauncherTests
    {
        /// <summary>
        /// Three files published as version 12; each key serves both as a URL path and as a path
        /// under the game folder.
        /// </summary>
        static readonly Dictionary<string, string> Client = new Dictionary<string, string> { ["game.exe"] = "the game", ["data/map.bin"] = "map v12", ["data/items.bin"] = "items" };
        readonly FolderHandler server = new FolderHandler();
        readonly string game = Directory.CreateTempSubdirectory().FullName;

        UpdateService Updater(string manifestUrl = "https://patch.test/manifest.json")
        {
            // The service is handed this HttpClient, so every request goes to the folder handler
            // and the service leaves the client open.
            return new UpdateService(game, new LauncherConfiguration { ManifestUrl = manifestUrl, GameExecutable = "game.exe", GameArguments = "auto" }, new HttpClient(server));
        }

        void Install(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, path)));
            File.WriteAllText(Path.Combine(game, path), content);
        }

        [Fact]
        public async Task UpdateFetchesOnlyTheMissingAndChangedFiles()
        {
            server.Publish(Client);
            Install("data/map.bin", "map v11");
            Install("data/items.bin", "items");
            // game.exe is missing and map.bin differs, so only those two follow the manifest
            // request, in manifest order, while items.bin already matches.
            PatchManifest manifest = await Updater().UpdateAsync(null, CancellationToken.None);
            Assert.Equal("12", manifest.Version);
            Assert.Equal(new[] { "/manifest.json", "/game.exe", "/data/map.bin" }, server.Asked);
            Assert.Equal("map v12", File.ReadAllText(Path.Combine(game, "data/map.bin")));
            Assert.Equal("the game", File.ReadAllText(Path.Combine(game, "game.exe")));
        }

        [Fact]
        public async Task VerifyRefusesATamperedFileUntilUpdateRepairsIt()
        {
            server.Publish(Client);
            foreach (var file in Client) Install(file.Key, file.Value);
            // The altered items.bin no longer matches, so verification throws with its path in the
            // inner exception until UpdateAsync restores it.
            Install("data/items.bin", "qa-tamper");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().VerifyInstalledAsync(null, CancellationToken.None));
            Assert.IsType<InvalidDataException>(error.InnerException);
            Assert.Contains("data/items.bin", error.InnerException.Message);
            await Updater().UpdateAsync(null, CancellationToken.None);
            Assert.Equal("12", (await Updater().VerifyInstalledAsync(null, CancellationToken.None)).Version);
        }

        [Fact]
        public async Task BundledManifestVerifiesOfflineAndYieldsOnlyToANewerVersion()
        {
            // No manifest.json in the game folder yet, so Read returns null.
            Assert.Null(BundledManifest.Read(game, Updater()));
            foreach (var file in Client) Install(file.Key, file.Value);
            Install("manifest.json", FolderHandler.Manifest(Client));
            PatchManifest bundled = BundledManifest.Read(game, Updater());
            // Passes with every file in place, using only the bundled manifest.
            await Updater().VerifyForLaunchAsync(bundled, null, CancellationToken.None);
            File.Delete(Path.Combine(game, "game.exe"));
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().VerifyForLaunchAsync(bundled, null, CancellationToken.None));
            Assert.IsType<InvalidDataException>(error.InnerException);
            // No request was made: bundled reading and local checks need no server.
            Assert.Empty(server.Asked);
            Assert.True(BundledManifest.IsNewer("13", bundled.Version));
            Assert.False(BundledManifest.IsNewer("12", bundled.Version));
            // An empty string does not parse, so it is not newer.
            Assert.False(BundledManifest.IsNewer("", bundled.Version));
        }

        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public async Task StartReturnsTheRunningGameAndThrowsWhenItExitsAtOnce()
        {
            var config = new LauncherConfiguration { GameExecutable = "game.exe", GameArguments = "auto" };
            // The script sleeps when its first argument is auto and otherwise exits with code 3.
            Install("game.exe", "#!/bin/sh\n[ \"$1\" = auto ] && exec sleep 30\nexit 3\n");
            // Marks the script executable so it can be started directly with shell execution off.
            File.SetUnixFileMode(Path.Combine(game, "game.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // No window ever appears, so the 300 ms timeout returns the still-running process.
            using (var process = await LauncherSession.StartAsync(game, config, CancellationToken.None, 300))
            {
                Assert.False(process.HasExited);
                process.Kill();
            }
            config.GameArguments = "";
            // Without the argument the script exits at once, and the exception message carries its
            // exit code.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherSession.StartAsync(game, config, CancellationToken.None, 5000));
            Assert.Contains("(código 3)", error.Message);
        }

        [Fact]
        public async Task CancellingStopsTheDownloadAndLeavesNoPartialFile()
        {
            // 300000 bytes take more than one 80 KB buffer, so cancellation can land while the
            // download is under way.
            server.Publish(new Dictionary<string, string> { ["game.exe"] = new string('x', 300000) });
            using var cancel = new CancellationTokenSource();
            // The first report with bytes cancels the token, and the next read or write throws.
            var progress = new Reported { Seen = p => { if (p.DownloadedBytes > 0) cancel.Cancel(); } };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Updater().UpdateAsync(progress, cancel.Token));
            // The partial .download file was deleted and no target created, leaving the game
            // folder empty.
            Assert.Empty(Directory.GetFiles(game));
        }

        [Fact]
        public async Task ManifestAndAddressesThatLeaveTheirBoundsAreRefused()
        {
            // An http manifest URL is refused before any request is sent.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Updater("http://patch.test/manifest.json").UpdateAsync(null, CancellationToken.None));
            Assert.Empty(server.Asked);
            Assert.Throws<InvalidDataException>(() => SafePath.Resolve(game, "../outside.txt"));
            // GetFullPath makes the path rooted on every platform, so it fails the rooted check.
            Assert.Throws<InvalidDataException>(() => SafePath.Resolve(game, Path.GetFullPath("/etc/passwd")));
            // The manifest lists ../outside.txt while nothing is served; parsing rejects it, so
            // only the manifest is requested.
            server.Publish(new Dictionary<string, string> { ["../outside.txt"] = "x" }, new Dictionary<string, string>());
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater().UpdateAsync(null, CancellationToken.None));
            Assert.Equal(new[] { "/manifest.json" }, server.Asked);
        }

        [Fact]
        public async Task ADownloadWhoseHashDiffersIsNotInstalled()
        {
            // game.exe is served with one character changed but the same length, so only the hash
            // check can catch it.
            server.Publish(Client, new Dictionary<string, string> { ["game.exe"] = "the gamf", ["data/map.bin"] = "map v12", ["data/items.bin"] = "items" });
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().UpdateAsync(null, CancellationToken.None));
            // A null inner exception shows the error came from the download check, not from the
            // verification that names a path inside.
            Assert.Null(error.InnerException);
            // game.exe is first in order, so its failure stops the loop before any file is placed,
            // and its .download file is deleted.
            Assert.Empty(Directory.GetFiles(game));
        }
    }
}
