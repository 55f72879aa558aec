using System;

namespace App.Models.SystemMetrics
{
    /// <summary>
    /// Метрика системных показателей
    /// </summary>
    public class SystemResourceUsageItem
    {
        /// <summary>
        /// Сформированный идентификатор записи (GUID)
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Ссылка на терминал (GUID из Program.Id)
        /// </summary>
        public Guid TerminalId { get; set; } = Guid.Empty;

        /// <summary>
        /// Временная метка
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Процент использования процессора
        /// </summary>
        public float CpuUsagePercent { get; set; }
        /// <summary>
        /// Процент использования памяти
        /// </summary>
        public float MemoryUsagePercent { get; set; }
        /// <summary>
        /// Процент дисковой активности
        /// </summary>
        public float DiskTimePercent { get; set; }
        /// <summary>
        /// Мегабайты отправленные в сети
        /// </summary>
        public float NetworkSentMB { get; set; }
        /// <summary>
        /// Мегабайты полученные в сети
        /// </summary>
        public float NetworkReceivedMB { get; set; }

    }
}
