/*
 * Builds the Android Device Owner provisioning QR code from a manifest entry. ResolveDownloadUrl
 * chooses the APK URL, BuildPayloadJson checks the entry and writes a fixed JSON object by hand
 * through AppendString, AppendBool and Escape, and ToBitmapImage or ToPngBytes encode a string as
 * a QR image with error correction level M. DefaultFileName supplies a name for saving the PNG.
 * The methods share no state, and the image methods encode whatever string they are given.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using QRCoder;

namespace KioskInstaller
{
    /// <summary>
    /// Builds the Device Owner provisioning QR that a tablet scans on its
    /// Welcome screen (6 taps → scanner) after a factory reset.
    /// Payload keys follow the AOSP PROVISIONING_DEVICE_ADMIN_* extras.
    /// </summary>
    public static class AndroidProvisioningQr
    {
        /// <summary>
        /// BuildPayloadJson uses this whenever the manifest's ComponentName is null or whitespace;
        /// otherwise it uses the manifest value, trimmed.
        /// </summary>
        public const string DefaultComponent = "com.kiosk.app/.KioskDeviceAdminReceiver";
        public const string DefaultPackage = "com.kiosk.app";

        /// <summary>
        /// An explicit DownloadUrl wins and is returned trimmed. Otherwise Path loses its leading
        /// slashes and publicBaseUrl loses its trailing ones, so exactly one slash joins them: base
        /// "X//" and path "/apk/a.apk" give "X/apk/a.apk". The result is null for a null manifest
        /// or when either part is blank.
        /// </summary>
        public static string ResolveDownloadUrl(ManifestAndroid android, string publicBaseUrl)
        {
            if (android == null) return null;
            if (!string.IsNullOrWhiteSpace(android.DownloadUrl))
                return android.DownloadUrl.Trim();
            var path = (android.Path ?? "").Trim().TrimStart('/');
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(publicBaseUrl)) return null;
            return publicBaseUrl.Trim().TrimEnd('/') + "/" + path;
        }

        /// <summary>
        /// Plain JSON the tablet Welcome-screen scanner reads by itself (no launcher app needed).
        /// </summary>
        public static string BuildPayloadJson(ManifestAndroid android, string downloadUrl)
        {
            if (android == null) throw new ArgumentNullException("android");
            // Both checks throw with localized text, so the message can be shown to the user as
            // is.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new InvalidOperationException(Loc.T("androidNoPublicUrl"));
            if (string.IsNullOrWhiteSpace(android.SignatureChecksum))
                throw new InvalidOperationException(Loc.T("androidNoChecksum"));

            var component = string.IsNullOrWhiteSpace(android.ComponentName) ? DefaultComponent : android.ComponentName.Trim();
            var sb = new StringBuilder(512);
            // The first AppendString passes first=true to skip the leading comma, and every later
            // append writes one, so the component entry must stay first.
            sb.Append('{');
            AppendString(sb, "android.app.extra.PROVISIONING_DEVICE_ADMIN_COMPONENT_NAME", component, true);
            AppendString(sb, "android.app.extra.PROVISIONING_DEVICE_ADMIN_PACKAGE_DOWNLOAD_LOCATION", downloadUrl.Trim());
            AppendString(sb, "android.app.extra.PROVISIONING_DEVICE_ADMIN_SIGNATURE_CHECKSUM", android.SignatureChecksum.Trim());
            // AppendBool always writes a leading comma, so it can only follow an earlier entry.
            AppendBool(sb, "android.app.extra.PROVISIONING_SKIP_ENCRYPTION", true);
            AppendBool(sb, "android.app.extra.PROVISIONING_LEAVE_ALL_SYSTEM_APPS_ENABLED", true);
            AppendBool(sb, "android.app.extra.PROVISIONING_SKIP_EDUCATION_SCREENS", true);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>QR with ECC level M.</summary>
        public static BitmapImage ToBitmapImage(string payloadJson, int pixelsPerModule = 8)
        {
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(payloadJson, QRCodeGenerator.ECCLevel.M))
            {
                var png = new PngByteQRCode(data);
                var bytes = png.GetGraphic(pixelsPerModule, true);
                var image = new BitmapImage();
                using (var stream = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream
                    // right after is fine. Freeze lets other threads use the image.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                }
                return image;
            }
        }

        /// <summary>
        /// Produces the same QR as ToBitmapImage but as raw PNG bytes, with 10 pixels per module by
        /// default instead of 8.
        /// </summary>
        public static byte[] ToPngBytes(string payloadJson, int pixelsPerModule = 10)
        {
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(payloadJson, QRCodeGenerator.ECCLevel.M))
            {
                var png = new PngByteQRCode(data);
                return png.GetGraphic(pixelsPerModule, true);
            }
        }

        public static string DefaultFileName(string version)
        {
            // A blank version becomes "kiosk", and characters not allowed in file names become
            // underscores, so "1.2/3" yields "kiosk-android-owner-1.2_3.png".
            var tag = string.IsNullOrWhiteSpace(version) ? "kiosk" : version.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
                tag = tag.Replace(ch, '_');
            return "kiosk-android-owner-" + tag + ".png";
        }

        private static void AppendString(StringBuilder sb, string key, string value, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(Escape(key)).Append("\":\"").Append(Escape(value)).Append('"');
        }

        private static void AppendBool(StringBuilder sb, string key, bool value)
        {
            sb.Append(',');
            sb.Append('"').Append(Escape(key)).Append("\":").Append(value ? "true" : "false");
        }

        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length + 8);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
