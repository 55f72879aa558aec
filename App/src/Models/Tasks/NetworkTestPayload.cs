using Newtonsoft.Json;

namespace App.Models.Tasks
{
    /// <summary>
    /// Network test task payload with the URLs to test and a count that stays 1 when the JSON omits
    /// it.
    /// </summary>
    public class NetworkTestPayload
    {
        [JsonProperty("urls")]
        public string[] Urls { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; } = 1;
    }
}
