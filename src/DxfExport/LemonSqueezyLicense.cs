/*
 * Maps a JSON reply carrying a success flag, an evicted instance name and an error text onto
 * properties, matched by the keys in the attributes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace DxfExport
{
    public class EvictResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("evicted_instance_name")]
        public string? EvictedInstanceName { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
