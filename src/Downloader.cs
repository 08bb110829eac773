/*
 * Downloads objects over HttpClient using requests from minio.CreateGet. Each download streams
 * into a .part file while being hashed and reported as progress, and is then renamed into place.
 * DownloadAsync writes into the temp cache folder and reuses a file already there when its size
 * and SHA-256 match. DownloadObjectAsync writes to any path and always downloads. Both go through
 * one private worker. ClearCache empties the folder that DownloadAsync fills, and ToHex gives the
 * lowercase hex form used in every hash comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace KioskInstaller
{
    public static class Downloader
    {
        public static string CacheDir
        {
            get { return Path.Combine(Path.GetTempPath(), "KioskInstaller"); }
        }

        /// <summary>
        /// Streams the installer to the cache folder, reporting received bytes and download speed.
        /// </summary>
        public static Task<string> DownloadAsync(HttpClient http, MinioClient minio, ManifestInstaller installer,
            IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(CacheDir);
            // The cached copy is keyed only by the installer's file name, so two installers with
            // the same name share one cache slot.
            var filePath = Path.Combine(CacheDir, installer.FileName);
            return DownloadObjectAsync(http, minio, installer.Path, installer.Size, installer.Sha256,
                filePath, Loc.T("installer"), progress, ct, useCache: true);
        }

        /// <summary>
        /// This public overload returns a plain Task and never consults the cache, so an existing
        /// target file is always replaced.
        /// </summary>
        public static Task DownloadObjectAsync(HttpClient http, MinioClient minio, string objectPath,
            long expectedSize, string sha256, string targetPath, string what,
            IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            return DownloadObjectAsync(http, minio, objectPath, expectedSize, sha256, targetPath, what, progress, ct, useCache: false);
        }

        private static async Task<string> DownloadObjectAsync(HttpClient http, MinioClient minio, string objectPath,
            long expectedSize, string sha256, string targetPath, string what,
            IProgress<DownloadProgress> progress, CancellationToken ct, bool useCache)
        {
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // A cache hit skips the network entirely and still sends one progress report marked
            // FromCache.
            if (useCache && await IsCachedAsync(targetPath, expectedSize, sha256).ConfigureAwait(false))
            {
                progress.Report(new DownloadProgress { Received = expectedSize, Total = expectedSize, FromCache = true });
                return targetPath;
            }

            // Data goes into a .part file first, so an interrupted download never leaves a partial
            // file at targetPath.
            var part = targetPath + ".part";
            try
            {
                using (var request = minio.CreateGet(objectPath))
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                using (ct.Register(response.Dispose))
                {
                    ManifestClient.EnsureSuccess(response, what);
                    // When the server sends no Content-Length, the manifest size is used as the
                    // total for progress.
                    var total = response.Content.Headers.ContentLength ?? expectedSize;

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    using (var sha = SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        long received = 0, windowStart = 0;
                        double speed = 0;
                        var clock = Stopwatch.StartNew();
                        var lastReport = TimeSpan.Zero;   // UI updates ~10/s
                        var windowTime = TimeSpan.Zero;

                        while (true)
                        {
                            var read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                            if (read == 0) break;
                            // Hashing as the bytes arrive avoids a second pass over the file.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            received += read;

                            var now = clock.Elapsed;
                            if ((now - windowTime).TotalMilliseconds >= 500)
                            {
                                // Speed is measured over windows of at least 500 ms. For example,
                                // 3,000,000 bytes received in 0.5 s gives 6,000,000 bytes per
                                // second.
                                speed = (received - windowStart) / (now - windowTime).TotalSeconds;
                                windowStart = received;
                                windowTime = now;
                            }
                            // Progress reports are throttled to at most one per 100 ms.
                            if ((now - lastReport).TotalMilliseconds >= 100)
                            {
                                lastReport = now;
                                progress.Report(new DownloadProgress { Received = received, Total = total, BytesPerSecond = speed });
                            }
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);

                        var actualSha256 = ToHex(sha.Hash);
                        // This final report makes the progress display reach the last byte even if
                        // the last throttled report was skipped.
                        progress.Report(new DownloadProgress { Received = received, Total = total, BytesPerSecond = speed });

                        // An empty expected hash skips verification, and the comparison ignores
                        // case.
                        if (!string.IsNullOrEmpty(sha256) && !string.Equals(actualSha256, sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException(Loc.T("checksum"));
                    }
                }

                // File.Move does not overwrite an existing file, so the old target is deleted
                // first.
                if (File.Exists(targetPath)) File.Delete(targetPath);
                File.Move(part, targetPath);
                return targetPath;
            }
            catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OperationCanceledException))
            {
                throw new OperationCanceledException(ct);
            }
            finally
            {
                // This deletes leftovers after a failure. After a successful move the .part file
                // no longer exists.
                TryDelete(part);
            }
        }

        private static Task<bool> IsCachedAsync(string path, long expectedSize, string sha256)
        {
            // Hashing runs on the thread pool. A file is never treated as cached without an
            // expected hash. The size check is skipped when expectedSize is zero or less.
            return Task.Run(() =>
            {
                var info = new FileInfo(path);
                if (!info.Exists || string.IsNullOrEmpty(sha256)) return false;
                if (expectedSize > 0 && info.Length != expectedSize) return false;
                using (var stream = info.OpenRead())
                using (var sha = SHA256.Create())
                    return string.Equals(ToHex(sha.ComputeHash(stream)), sha256, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>Deletes cached installers from the temp folder; returns (files, bytes) released.</summary>
        public static Tuple<int, long> ClearCache()
        {
            var dir = CacheDir;
            if (!Directory.Exists(dir)) return Tuple.Create(0, 0L);
            var count = 0;
            long bytes = 0;
            // A file that cannot be deleted is skipped and not counted, so the totals cover only
            // the files actually removed.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                try
                {
                    var info = new FileInfo(file);
                    var size = info.Exists ? info.Length : 0;
                    info.Delete();
                    count++;
                    bytes += size;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return Tuple.Create(count, bytes);
        }

        internal static string ToHex(byte[] bytes)
        {
            // Bytes 0xAB, 0x01 give "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
