/*
 * Posts form-encoded requests to the licence service and turns its JSON answers into the small
 * classes below. Each public call names an endpoint relative to the base address, plus a few
 * key/value fields, and hands them to PostAsync, which sends them and deserialises the body into
 * the requested type. One HttpClient per LicenseApi instance carries the base address, the timeout
 * and the Accept header for every call, so all requests from one instance share them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DxfExport
{
    /// <summary>
    /// HTTP client of the licence service (LemonSqueezy licence API: activate, validate, deactivate)
    /// and of the eviction look-up. The base address is read from the LANDARCHGRADE_LICENSE_URL
    /// environment variable and defaults to the service's own address.
    /// </summary>
    public class LicenseApi
    {
        public const string DefaultBaseAddress = "https://api.lemonsqueezy.com/v1/licenses/";

        private readonly HttpClient _http;

        public LicenseApi()
        {
            string baseAddress = Environment.GetEnvironmentVariable("LANDARCHGRADE_LICENSE_URL");
            if (string.IsNullOrWhiteSpace(baseAddress))
                baseAddress = DefaultBaseAddress;
            // Without the trailing slash, a relative endpoint replaces the last path segment:
            // ".../v1/licenses" plus "activate" resolves to ".../v1/activate" instead of
            // ".../v1/licenses/activate".
            if (!baseAddress.EndsWith("/"))
                baseAddress += "/";
            // A request that runs past the 20-second timeout fails with TaskCanceledException, not
            // HttpRequestException, so callers catching only the latter miss it.
            _http = new HttpClient { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public Task<LicenseActivation> ActivateAsync(string licenseKey, string instanceName)
        {
            return PostAsync<LicenseActivation>("activate", ("license_key", licenseKey), ("instance_name", instanceName));
        }

        public Task<LicenseValidation> ValidateAsync(string licenseKey, string instanceId)
        {
            return PostAsync<LicenseValidation>("validate", ("license_key", licenseKey), ("instance_id", instanceId));
        }

        public Task<LicenseValidation> DeactivateAsync(string licenseKey, string instanceId)
        {
            return PostAsync<LicenseValidation>("deactivate", ("license_key", licenseKey), ("instance_id", instanceId));
        }

        /// <summary>
        /// Posts to "evict" with only the key; because the result type is nullable, a body of JSON
        /// null comes back as null rather than an object.
        /// </summary>
        public Task<EvictResponse?> GetLicenseAsync(string licenseKey)
        {
            return PostAsync<EvictResponse?>("evict", ("license_key", licenseKey));
        }

        // The service answers refusals with a 4xx status and the same JSON body, so the body is read either way.
        private async Task<T> PostAsync<T>(string endpoint, params (string Key, string Value)[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            foreach (var (key, value) in fields)
                form.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
            using var response = await _http.PostAsync(endpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
            // Only 5xx statuses throw here; the exception carries the status code so a caller can
            // tell server failures apart.
            if ((int)response.StatusCode >= 500)
                throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
            // A body that is not JSON, or does not fit T, throws JsonException; JSON fields with
            // no matching property are ignored.
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }
    }

    /// <summary>Answer of the activate call.</summary>
    public class LicenseActivation
    {
        [JsonPropertyName("activated")]
        public bool Activated { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("license_key")]
        public LicenseKeyInfo? LicenseKey { get; set; }

        [JsonPropertyName("instance")]
        public LicenseInstanceInfo? Instance { get; set; }

        [JsonPropertyName("meta")]
        public LicenseMetaInfo? Meta { get; set; }
    }

    /// <summary>Answer of the validate and deactivate calls.</summary>
    public class LicenseValidation
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("license_key")]
        public LicenseKeyInfo? LicenseKey { get; set; }
    }

    public class LicenseKeyInfo
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        /// <summary>
        /// Nullable so that an absent limit or usage stays null instead of reading as 0.
        /// </summary>
        [JsonPropertyName("activation_limit")]
        public int? ActivationLimit { get; set; }

        [JsonPropertyName("activation_usage")]
        public int? ActivationUsage { get; set; }
    }

    public class LicenseInstanceInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    public class LicenseMetaInfo
    {
        [JsonPropertyName("store_id")]
        public int? StoreId { get; set; }

        [JsonPropertyName("product_id")]
        public int? ProductId { get; set; }
    }
}
