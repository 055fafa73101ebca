/*
 * A snapshot of one scale's runtime state for JSON output. The attributes fix the System.Text.Json
 * property names in camelCase, so Active is written as "active". Model is a string here, not the
 * ScaleModel enum.
 */
using System.Text.Json.Serialization;

namespace AlreLix.Models.Scales
{
    public class ScaleRuntimeInfo
    {
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("running")]
        public bool Running { get; set; }

        [JsonPropertyName("statusMessage")]
        public string StatusMessage { get; set; } = string.Empty;
    }
}
