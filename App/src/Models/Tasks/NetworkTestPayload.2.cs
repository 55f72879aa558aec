/*
 * Task payload read by Newtonsoft.Json from the "urls" and "count" keys; Count stays 1 when the
 * key is absent.
 */
using Newtonsoft.Json;

namespace App.Models.Tasks
{
    public class NetworkTestPayload
    {
        [JsonProperty("urls")]
        public string[] Urls { get; set; }
        
        [JsonProperty("count")]
        public int Count { get; set; } = 1;
    }
}
