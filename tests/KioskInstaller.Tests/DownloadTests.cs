using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KioskInstaller.Tests
{
    [Collection("Cache and language")]
    public class DownloadTests
    {
        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public async Task DownloadAsyncChecksTheFileThenServesItFromCache()
        {
            var installer = (await StandIn.LoadAsync()).Versions[0].Installers[0];
            Downloader.ClearCache();

            var log = new ProgressLog();
            var path = await Downloader.DownloadAsync(StandIn.Http, StandIn.Minio(), installer, log, CancellationToken.None);

            Assert.Equal(installer.Sha256, Sha256Of(path));
            Assert.Equal(installer.Size, log.Reports.Last().Received);
            Assert.Equal(installer.Size, log.Reports.Last().Total);
            Assert.DoesNotContain(log.Reports, r => r.FromCache);

            var again = new ProgressLog();
            Assert.Equal(path, await Downloader.DownloadAsync(StandIn.Http, StandIn.Minio(), installer, again, CancellationToken.None));
            Assert.True(again.Reports.Single().FromCache);
        }

        [Fact]
        public async Task DownloadAsyncRejectsAWrongChecksumAndKeepsNoFile()
        {
            var installer = (await StandIn.LoadAsync()).Versions[1].Installers[0];
            Downloader.ClearCache();
            installer.Sha256 = new string('0', 64);

            await Assert.ThrowsAsync<InvalidDataException>(
                () => Downloader.DownloadAsync(StandIn.Http, StandIn.Minio(), installer, new ProgressLog(), CancellationToken.None));
            Assert.Empty(Directory.GetFiles(Downloader.CacheDir));
        }

        [Fact]
        public async Task DownloadAsyncStopsOnACancelledToken()
        {
            var installer = (await StandIn.LoadAsync()).Versions[0].Installers[1];
            Downloader.ClearCache();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => Downloader.DownloadAsync(StandIn.Http, StandIn.Minio(), installer, new ProgressLog(), new CancellationToken(true)));
            Assert.Empty(Directory.GetFiles(Downloader.CacheDir));
        }

        [Fact]
        public async Task ClearCacheReportsWhatItRemoved()
        {
            var demo = (await StandIn.LoadAsync()).Demo;
            Downloader.ClearCache();
            await Downloader.DownloadAsync(StandIn.Http, StandIn.Minio(), demo, new ProgressLog(), CancellationToken.None);

            Assert.Equal(Tuple.Create(1, demo.Size), Downloader.ClearCache());
            Assert.Equal(Tuple.Create(0, 0L), Downloader.ClearCache());
        }
    }
}
