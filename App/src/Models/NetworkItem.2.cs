using System;

namespace App.Models
{
    /// <summary>
    /// One network speed measurement for a URL; TerminalId gets a random GUID unless the caller
    /// sets it.
    /// </summary>
    public class NetworkItem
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
        /// URL запроса.
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Длительность запроса в секундах.
        /// </summary>
        public double TotalSeconds { get; set; }

        /// <summary>
        /// Размер контента ответа.
        /// </summary>
        public double ContentLength { get; set; }

        /// <summary>
        /// Скорость в Кбит/с.
        /// </summary>
        public double SpeedKbps { get; set; }

        /// <summary>
        /// Время (UTC) фиксации записи.
        /// </summary>
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
