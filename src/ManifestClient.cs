using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace KioskInstaller
{
    public static class ManifestClient
    {
        /// <summary>Turns a failed MinIO answer into a message for the user; <paramref name="what"/> names the file.</summary>
        public static void EnsureSuccess(HttpResponseMessage response, string what)
        {
            if (response.IsSuccessStatusCode) return;
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new InvalidOperationException(Loc.F("notFound", what));
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException(Loc.F("accessDenied", what));
            throw new InvalidOperationException(Loc.F("unavailable", what, (int)response.StatusCode));
        }

        public static async Task<Manifest> LoadAsync(HttpClient http, MinioClient minio, CancellationToken ct)
        {
            using (var request = minio.CreateGet("manifest.json"))
            using (var response = await http.SendAsync(request, ct).ConfigureAwait(false))
            {
                EnsureSuccess(response, Loc.T("catalog"));
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<Manifest>(json);
            }
        }
    }
}
