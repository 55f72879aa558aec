using System.Collections.Generic;
using Newtonsoft.Json;

namespace App.Models.Tasks
{
    /// <summary>
    /// Task payload that lists plugin configuration folders by name only; the names are resolved by
    /// IikoPathsHelper.
    /// </summary>
    public class IikoConfigsTaskPayload
    {
        /// <summary>
        ///     Имена подкаталогов в Plugins\iikoWebConfigs. Только имена, без полного пути.
        ///     Имя можно передать с префиксом "." (.icloud-s -> icloud-s).
        /// </summary>
        [JsonProperty("directories")]
        public List<string> Directories { get; set; }
    }
}
