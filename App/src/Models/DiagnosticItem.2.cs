using System;

namespace App.Models
{
    /// <summary>
    /// Единица диагностики: компонент -> ключ диагностики -> сообщение.
    /// </summary>
    public class DiagnosticItem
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
        /// Имя компонента.
        /// </summary>
        public string ComponentKey { get; set; } = string.Empty;

        /// <summary>
        /// Ключ диагностики внутри компонента.
        /// </summary>
        public string DiagnosticKey { get; set; } = string.Empty;

        /// <summary>
        /// Результат: успех/неуспех.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Произвольное сообщение/детали.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Время фиксации.
        /// </summary>
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
