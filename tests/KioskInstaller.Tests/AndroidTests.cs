using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KioskInstaller.Tests
{
    [Collection("Cache and language")]
    public class AndroidTests
    {
        [Fact]
        public void PresignGetGivesTheReferenceSignature()
        {
            var url = StandIn.Minio().PresignGet("android/2.4.0/kiosk.apk", TimeSpan.FromDays(7), new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc));

            Assert.StartsWith(StandIn.Endpoint + "/kiosk/android/2.4.0/kiosk.apk?", url);
            Assert.Contains("X-Amz-Date=20261201T083000Z", url);
            Assert.Contains("X-Amz-Expires=604800", url);
            Assert.EndsWith("X-Amz-Signature=5ffe0901a15cec0d502988faeb5cfb873e2128542cab0dfd5c55f14e0f4e96ed", url);
        }

        [Fact]
        public async Task DownloadObjectAsyncSavesTheApkWhereAsked()
        {
            var android = (await StandIn.LoadAsync()).Versions[0].Android;
            var target = Path.Combine(Path.GetTempPath(), "kiosk-tests", Guid.NewGuid().ToString("N"), "kiosk.apk");
            var log = new ProgressLog();

            await Downloader.DownloadObjectAsync(StandIn.Http, StandIn.Minio(), android.Path, 0, null, target, Loc.T("apk"), log, CancellationToken.None);

            Assert.Equal(256 * 1024, new FileInfo(target).Length);
            Assert.Equal(256 * 1024, log.Reports.Last().Received);
            Directory.Delete(Path.GetDirectoryName(target), true);
        }

        [Fact]
        public async Task BuildPayloadJsonMakesAScannableQr()
        {
            var android = (await StandIn.LoadAsync()).Versions[0].Android;
            var url = StandIn.Minio().PresignGet(android.Path, TimeSpan.FromDays(7), DateTime.UtcNow);

            var json = AndroidProvisioningQr.BuildPayloadJson(android, url);
            var payload = JObject.Parse(json);
            Assert.Equal(AndroidProvisioningQr.DefaultComponent, (string)payload["android.app.extra.PROVISIONING_DEVICE_ADMIN_COMPONENT_NAME"]);
            Assert.Equal(url, (string)payload["android.app.extra.PROVISIONING_DEVICE_ADMIN_PACKAGE_DOWNLOAD_LOCATION"]);
            Assert.Equal(android.SignatureChecksum, (string)payload["android.app.extra.PROVISIONING_DEVICE_ADMIN_SIGNATURE_CHECKSUM"]);

            var png = AndroidProvisioningQr.ToPngBytes(json);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));
        }

        [Fact]
        public void BuildPayloadJsonRefusesAnApkWithoutChecksum()
        {
            var ex = Assert.Throws<InvalidOperationException>(
                () => AndroidProvisioningQr.BuildPayloadJson(new ManifestAndroid { Path = "android/2.4.0/kiosk.apk" }, "http://127.0.0.1:4568/x.apk"));
            Assert.Equal(Loc.T("androidNoChecksum"), ex.Message);
        }

        [Fact]
        public void ResolveDownloadUrlPrefersDownloadUrlElseJoinsPublicBaseUrl()
        {
            var android = new ManifestAndroid { Path = "/android/2.4.0/kiosk.apk", DownloadUrl = " https://cdn.example.com/kiosk.apk " };
            Assert.Equal("https://cdn.example.com/kiosk.apk", AndroidProvisioningQr.ResolveDownloadUrl(android, "https://files.example.com/"));

            android.DownloadUrl = null;
            Assert.Equal("https://files.example.com/android/2.4.0/kiosk.apk", AndroidProvisioningQr.ResolveDownloadUrl(android, "https://files.example.com/"));
            Assert.Null(AndroidProvisioningQr.ResolveDownloadUrl(android, null));
        }
    }
}
