using Newtonsoft.Json;

namespace App.Models.Tasks
{
    /// <summary>
    /// Task payload naming one log file; IikoPathsHelper.ValidateLogFileName rejects separators and
    /// "..".
    /// </summary>
    public class LoadLogTaskPayload
    {
        /// <summary>
        ///     Имя файла лога в каталоге для загрузки. Только имя файла, без пути.
        /// </summary>
        [JsonProperty("file_name")] public string FileName { get; set; }
    }
}
