using Newtonsoft.Json;

namespace App.Models.Tasks
{
    /// <summary>
    /// Task payload that names one log file, read from the JSON key "file_name".
    /// </summary>
    public class LoadLogTaskPayload
    {
        [JsonProperty("file_name")]
        public string FileName { get; set; }
    }
}
