using System;

namespace App.Models
{
    /// <summary>
    ///     Информация о терминале.
    /// </summary>
    public class TerminalInfo
    {
        /// <summary>
        ///     Идентификатор устройства.
        /// </summary>
        public Guid DeviceGuid { get; set; } = Guid.Empty;

        /// <summary>
        /// Признак валидного идентификатора устройства.
        /// </summary>
        public bool HasValidDeviceGuid => DeviceGuid != Guid.Empty;
    }
}
