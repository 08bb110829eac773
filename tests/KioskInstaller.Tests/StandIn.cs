using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace KioskInstaller.Tests
{
    /// <summary>The MinIO stand-in that stubs/s3/start.sh runs, and what the tests share of it.</summary>
    public static class StandIn
    {
        /// <summary>
        /// Must match the address stubs/s3/start.sh serves on.
        /// </summary>
        public const string Endpoint = "http://127.0.0.1:4568";

        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static MinioClient Minio(string bucket = "kiosk", string accessKey = "S3RVER")
        {
            return new MinioClient(Endpoint, bucket, accessKey, "S3RVER");
        }

        public static Task<Manifest> LoadAsync()
        {
            return ManifestClient.LoadAsync(Http, Minio(), CancellationToken.None);
        }
    }

    /// <summary>Keeps every report as it is made (Progress&lt;T&gt; would post them later).</summary>
    public class ProgressLog : IProgress<DownloadProgress>
    {
        public readonly List<DownloadProgress> Reports = new List<DownloadProgress>();

        public void Report(DownloadProgress value)
        {
            Reports.Add(value);
        }
    }
}
