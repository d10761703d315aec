/*
 * Talks JSON to the software API through one HttpClient per instance. The base address comes from
 * the SoftwareApiUrl appSetting, read once per process. ReadPackageInfosAsync and the protected
 * PostJsonAsync both go through ReadJsonAsync, which disposes the response and throws on a failed
 * status. Dispose releases the HttpClient only once.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using Newtonsoft.Json;

namespace DaltaDor.SoftwareApi
{
    /// <summary>
    /// Client of the DaltaDor software API, at the SoftwareApiUrl appSetting of the running program.
    /// </summary>
    public class SoftwareClient : IDisposable
    {
        private static readonly string softwareApiUrl = ConfigurationManager.AppSettings["SoftwareApiUrl"];

        private bool disposed = false;

        /// <summary>
        /// True when a configured address does not use https.
        /// </summary>
        public static bool ShowNonProductionWarning => !string.IsNullOrWhiteSpace(softwareApiUrl) && !softwareApiUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

        protected HttpClient HttpClient { get; } = new HttpClient();

        public SoftwareClient()
        {
            // Without a setting, no base address is set, and sending a request on a relative path
            // below throws InvalidOperationException.
            if (!string.IsNullOrWhiteSpace(softwareApiUrl))
            {
                HttpClient.BaseAddress = new Uri(softwareApiUrl);
            }
        }

        public async Task<PackageInfos> ReadPackageInfosAsync(string productCode, PlatformType platform, CancellationToken cancellationToken)
        {
            // The enum name forms the last segment, as in "packages/{code}/win". A relative path
            // replaces the base address's last segment unless that address ends with '/'.
            var response = await HttpClient.GetAsync($"packages/{productCode}/{platform}", cancellationToken);
            return await ReadJsonAsync<PackageInfos>(response);
        }

        protected async Task<T> PostJsonAsync<T>(object content, string path, CancellationToken cancellationToken)
        {
            var body = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            var response = await HttpClient.PostAsync(path, body, cancellationToken);
            return await ReadJsonAsync<T>(response);
        }

        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response)
        {
            using (response)
            {
                // EnsureSuccessStatusCode throws HttpRequestException on a non-2xx status such as
                // 404, and the using still disposes the response.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed && disposing)
            {
                HttpClient.Dispose();
                disposed = true;
            }
        }
    }
}
