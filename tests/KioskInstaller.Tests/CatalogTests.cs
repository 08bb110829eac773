using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KioskInstaller.Tests
{
    [Collection("Cache and language")]
    public class CatalogTests
    {
        [Fact]
        public async Task LoadAsyncReturnsTheSeededCatalog()
        {
            var manifest = await StandIn.LoadAsync();

            Assert.Equal(new[] { "2.4.0", "2.3.0" }, manifest.Versions.Select(v => v.Version));
            Assert.Equal(new[] { "8.9", "9.1" }, manifest.Versions[0].Installers.Select(i => i.FrontApi));
            Assert.Equal("kiosk/2.4.0/KioskSetup-2.4.0-8.9.exe", manifest.Versions[0].Installers[0].Path);
            Assert.True(manifest.Versions[0].Installers[0].Size > 0);
            Assert.Equal(64, manifest.Versions[0].Installers[0].Sha256.Length);
            Assert.Equal("android/2.4.0/kiosk.apk", manifest.Versions[0].Android.Path);
            Assert.False(string.IsNullOrEmpty(manifest.Versions[0].Android.SignatureChecksum));
            Assert.Single(manifest.Versions[1].Installers);
            Assert.Null(manifest.Versions[1].Android);
            Assert.Equal("KioskDemo-2.4.0.exe", manifest.Demo.FileName);
        }

        [Theory]
        [InlineData("kiosk", "NOBODY", "accessDenied")]
        [InlineData("missing", "S3RVER", "notFound")]
        public async Task LoadAsyncNamesWhatTheServerRefused(string bucket, string accessKey, string message)
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => ManifestClient.LoadAsync(StandIn.Http, StandIn.Minio(bucket, accessKey), CancellationToken.None));
            Assert.Equal(Loc.F(message, Loc.T("catalog")), ex.Message);
        }
    }
}
