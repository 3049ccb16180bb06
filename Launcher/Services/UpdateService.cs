/*
 * Compares the game folder with a patch manifest and downloads only the files that are absent or
 * differ in size or SHA-256. The manifest comes from the HTTPS feed in the configuration or from
 * the caller, as with the bundled one; feed and bundled manifests both pass through ReadManifest,
 * which rejects paths outside the folder. The verify methods only read and throw when anything is
 * pending, while UpdateAsync fetches each pending file beside its target, checks it, and swaps it
 * in. A passed-in HttpClient stays with its owner; one created here is disposed with the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Models;

namespace Launcher.Services
{
    // Checks the client's files against the patch manifest and downloads what is missing or changed.
    public sealed class UpdateService : IDisposable
    {
        private readonly string gameDirectory;
        private readonly LauncherConfiguration config;
        private readonly HttpClient client;
        /// <summary>
        /// True only when the constructor created the client itself, so Dispose leaves a caller's
        /// client open.
        /// </summary>
        private readonly bool ownsClient;

        public UpdateService(string gameDirectory, LauncherConfiguration config, HttpClient client)
        {
            this.gameDirectory = gameDirectory;
            this.config = config;
            ownsClient = client == null;
            this.client = client ?? new HttpClient();
        }

        public async Task<PatchManifest> VerifyInstalledAsync(IProgress<UpdateProgress> progress, CancellationToken token)
        {
            PatchManifest manifest = await DownloadManifestAsync(token).ConfigureAwait(false);
            await VerifyForLaunchAsync(manifest, progress, token).ConfigureAwait(false);
            return manifest;
        }

        public async Task VerifyForLaunchAsync(PatchManifest manifest, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            List<PatchFile> pending = await PendingAsync(manifest, progress, token).ConfigureAwait(false);
            // The outer message gives the count; only the first pending path is named, in the
            // inner exception.
            if (pending.Count > 0)
                throw new InvalidDataException(pending.Count + " arquivo(s) pendente(s) no cliente.",
                    new InvalidDataException("Arquivo ausente ou diferente: " + pending[0].Path));
        }

        public async Task<PatchManifest> UpdateAsync(IProgress<UpdateProgress> progress, CancellationToken token)
        {
            PatchManifest manifest = await DownloadManifestAsync(token).ConfigureAwait(false);
            List<PatchFile> pending = await PendingAsync(manifest, progress, token).ConfigureAwait(false);
            // File paths are resolved relative to the manifest URL, so a manifest at
            // .../patch/manifest.json and the path data/map.bin give .../patch/data/map.bin.
            Uri manifestUri = new Uri(config.ManifestUrl);
            // Totals cover only the pending files, and done accumulates across all of them, so
            // percent runs once from 0 to 100 for the whole update.
            long total = pending.Sum(f => f.Size), done = 0;
            Stopwatch clock = Stopwatch.StartNew();
            // One 80 KB buffer is reused for every file.
            byte[] buffer = new byte[81920];
            foreach (PatchFile file in pending)
            {
                token.ThrowIfCancellationRequested();
                // Resolve throws on a path leaving the folder; the download goes to target plus
                // .download so the installed file stays untouched until the new one checks out.
                string target = SafePath.Resolve(gameDirectory, file.Path), temp = target + ".download";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try
                {
                    // ResponseHeadersRead returns once headers arrive, letting the body stream to
                    // disk instead of being buffered whole.
                    using (HttpResponseMessage response = await client.GetAsync(new Uri(manifestUri, file.Path), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                done += read;
                                // Speed divides by at least 0.001 s and percent by at least 1
                                // byte, so neither divides by zero; 150000 of 300000 bytes gives
                                // 50.
                                progress?.Report(new UpdateProgress { Status = "Baixando arquivos", File = file.Path, DownloadedBytes = done, TotalBytes = total,
                                    BytesPerSecond = done / Math.Max(clock.Elapsed.TotalSeconds, 0.001), Percent = (int)(done * 100 / Math.Max(total, 1)) });
                            }
                        }
                    }
                    // The hash is checked on the thread pool, and a mismatch throws before
                    // anything replaces the target.
                    if (!await Task.Run(() => Matches(temp, file), token).ConfigureAwait(false))
                        throw new InvalidDataException("O arquivo baixado não confere com o manifesto: " + file.Path);
                    // File.Replace needs an existing destination, so a new file is moved into
                    // place instead.
                    if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                }
                finally
                {
                    // After a success temp has already been moved; after a failure or cancellation
                    // this removes the partial download.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            return manifest;
        }

        // The one parser of manifests, remote or bundled: every path must stay inside the game folder.
        internal PatchManifest ReadManifest(Stream stream)
        {
            PatchManifest manifest = (PatchManifest)new DataContractJsonSerializer(typeof(PatchManifest)).ReadObject(stream);
            // Resolve is called only for its exception: one rooted or climbing path, such as
            // ../outside.txt, rejects the whole manifest before any file is touched.
            foreach (PatchFile file in manifest.Files)
                SafePath.Resolve(gameDirectory, file.Path);
            return manifest;
        }

        private async Task<PatchManifest> DownloadManifestAsync(CancellationToken token)
        {
            // The scheme is checked before any request, so an http URL fails without contacting
            // the server.
            LauncherConfiguration.RequireHttps(config.ManifestUrl);
            using (HttpResponseMessage response = await client.GetAsync(config.ManifestUrl, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return ReadManifest(stream);
            }
        }

        // The files of the manifest that are missing or differ on disk.
        private async Task<List<PatchFile>> PendingAsync(PatchManifest manifest, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            List<PatchFile> pending = new List<PatchFile>();
            // Percent counts bytes of files already checked and is reported before each file; with
            // sizes 8, 7 and 5 the second file reports 8*100/20 = 40.
            long total = manifest.Files.Sum(f => f.Size), checkedBytes = 0;
            foreach (PatchFile file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(new UpdateProgress { Status = "Conferindo arquivos", File = file.Path, Percent = (int)(checkedBytes * 100 / Math.Max(total, 1)) });
                // A manifest handed in by the caller is confined here too; reading and hashing run
                // off the calling thread.
                if (!await Task.Run(() => Matches(SafePath.Resolve(gameDirectory, file.Path), file), token).ConfigureAwait(false))
                    pending.Add(file);
                checkedBytes += file.Size;
            }
            return pending;
        }

        private static bool Matches(string path, PatchFile file)
        {
            FileInfo info = new FileInfo(path);
            // Size is compared first, so a missing or differently sized file is pending without
            // being hashed.
            if (!info.Exists || info.Length != file.Size) return false;
            using (Stream stream = info.OpenRead())
            using (SHA256 sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.Hash, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            if (ownsClient) client.Dispose();
        }
    }
}
