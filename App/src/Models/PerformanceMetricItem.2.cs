using System;

namespace App.Models
{
    /// <summary>
    /// One named performance value; Category and Parameter are null unless set, unlike the string
    /// fields on the other records.
    /// </summary>
    public class PerformanceMetricItem
    {
        /// <summary>
        /// Сформированный идентификатор записи (GUID).
        /// </summary> 
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Ссылка на терминал (GUID из Program.Id).
        /// </summary>
        public Guid TerminalId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Категория метрики производительности (например CPU, MemoryLoad).
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Параметр метрики (например % usage).
        /// </summary>
        public string Parameter { get; set; }

        /// <summary>
        /// Значение параметра.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Время (UTC) фиксации записи.
        /// </summary>
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
