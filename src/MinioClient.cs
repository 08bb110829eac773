using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace KioskInstaller
{
    /// <summary>
    /// Signs path-style GET requests to a private MinIO bucket with AWS Signature V4 in the query string.
    /// </summary>
    public class MinioClient
    {
        private const string Region = "us-east-1";
        private const string Service = "s3";

        private readonly Uri _endpoint;
        private readonly string _bucket;
        private readonly string _accessKey;
        private readonly string _secretKey;

        public MinioClient(string endpoint, string bucket, string accessKey, string secretKey)
        {
            _endpoint = new Uri(endpoint, UriKind.Absolute);
            _bucket = bucket;
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        public HttpRequestMessage CreateGet(string objectPath)
        {
            return new HttpRequestMessage(HttpMethod.Get, PresignGet(objectPath, TimeSpan.FromMinutes(15), DateTime.UtcNow));
        }

        /// <summary>A link anyone can GET until it expires; S3 allows 7 days at most.</summary>
        public string PresignGet(string objectPath, TimeSpan expires, DateTime utcNow)
        {
            var amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var day = amzDate.Substring(0, 8);
            var scope = day + "/" + Region + "/" + Service + "/aws4_request";
            var path = "/" + Encode(_bucket) + "/" + string.Join("/", Array.ConvertAll(objectPath.Split('/'), Encode));
            var query = "X-Amz-Algorithm=AWS4-HMAC-SHA256"
                + "&X-Amz-Credential=" + Encode(_accessKey + "/" + scope)
                + "&X-Amz-Date=" + amzDate
                + "&X-Amz-Expires=" + ((long)expires.TotalSeconds).ToString(CultureInfo.InvariantCulture)
                + "&X-Amz-SignedHeaders=host";
            var canonicalRequest = "GET\n" + path + "\n" + query + "\nhost:" + _endpoint.Authority + "\n\nhost\nUNSIGNED-PAYLOAD";
            var stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Downloader.ToHex(Sha256(canonicalRequest));

            var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + _secretKey), day);
            key = Hmac(key, Region);
            key = Hmac(key, Service);
            key = Hmac(key, "aws4_request");
            var signature = Downloader.ToHex(Hmac(key, stringToSign));

            return _endpoint.Scheme + "://" + _endpoint.Authority + path + "?" + query + "&X-Amz-Signature=" + signature;
        }

        /// <summary>RFC 3986 percent-encoding: unreserved characters stay, every other UTF-8 byte is %XX.</summary>
        private static string Encode(string value)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(value))
            {
                var ch = (char)b;
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || "-_.~".IndexOf(ch) >= 0)
                    sb.Append(ch);
                else
                    sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static byte[] Sha256(string value)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        }

        private static byte[] Hmac(byte[] key, string value)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
        }
    }
}
