/*
 * Defines the license record that LicenseManager loads, updates and saves. It holds the key, the
 * installation and instance identifiers, product and seat numbers, acquisition, validation and
 * last-check times, an optional grace end, the plan name and the activation counts, each stored
 * under a short JSON key.
 */
using System;
using System.Text.Json.Serialization;
using App.Resources;

namespace DxfExport
{
    public class LicenseRecord
    {
        [JsonPropertyName("lk")]
        public string LicenseKey { get; set; } = StringTable.GetString128();

        [JsonPropertyName("iid")]
        public string InstallationId { get; set; } = StringTable.GetString128();

        [JsonPropertyName("in")]
        public string InstanceName { get; set; } = StringTable.GetString128();

        [JsonPropertyName("pid")]
        public int ProductId { get; set; }

        [JsonPropertyName("sid")]
        public int SeatId { get; set; }

        [JsonPropertyName("aat")]
        public DateTime AcquiredAt { get; set; }

        [JsonPropertyName("lvt")]
        public DateTime LastValidatedAt { get; set; }

        /// <summary>
        /// RefreshState treats a default value here as a broken record and deletes it from the
        /// store.
        /// </summary>
        [JsonPropertyName("lst")]
        public DateTime LastCheckedAt { get; set; }

        /// <summary>
        /// Null means no grace period is running: a failed validation sets it and a successful one
        /// clears it.
        /// </summary>
        [JsonPropertyName("gdu")]
        public DateTime? GraceEndsAt { get; set; }

        [JsonPropertyName("lks")]
        public string PlanName { get; set; } = StringTable.GetString128();

        [JsonPropertyName("au")]
        public int ActiveCount { get; set; }

        [JsonPropertyName("al")]
        public int MaxInstances { get; set; }
    }
}
