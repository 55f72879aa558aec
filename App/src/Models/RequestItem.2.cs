using System;

namespace App.Models
{
    /// <summary>
    /// One HTTP request record; ResponseExceptionType and ResponseExceptionMessage stay null when
    /// there was no exception.
    /// </summary>
    public class RequestItem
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
        /// Метод HTTP-запроса.
        /// </summary>
        public string RequestMethod { get; set; } = string.Empty;

        /// <summary>
        /// Путь запроса.
        /// </summary>
        public string RequestPath { get; set; } = string.Empty;

        /// <summary>
        /// Дата запроса.
        /// </summary>
        public DateTimeOffset RequestDate { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Статус-код ответа.
        /// </summary>
        public string ResponseStatusCode { get; set; } = string.Empty;

        /// <summary>
        /// Тип исключения.
        /// </summary>
        public string ResponseExceptionType { get; set; }

        /// <summary>
        /// Сообщение исключения.
        /// </summary>
        public string ResponseExceptionMessage { get; set; }

        /// <summary>
        /// Дата ответа.
        /// </summary>
        public DateTimeOffset ResponseDate { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Затраченное время в секундах.
        /// </summary>
        public double TotalSeconds { get; set; }

        /// <summary>
        /// Хост запроса.
        /// </summary>
        public string Host { get; set; } = string.Empty;
    }
}
