using System;

namespace App.Models
{
    /// <summary>
    /// One HTTP request record: method, path, host, request and response dates, duration in
    /// seconds, status code, and the exception type and message if any. Both ids default to new
    /// GUIDs and both dates to the current UTC time. The exception fields default to null, while
    /// the other strings default to empty.
    /// </summary>
    public class RequestItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TerminalId { get; set; } = Guid.NewGuid();
        
        public string RequestMethod { get; set; } = string.Empty;
        public string RequestPath{ get; set; } = string.Empty;
        public DateTimeOffset RequestDate { get; set; } = DateTimeOffset.UtcNow;
        
        public string ResponseStatusCode { get; set; } = string.Empty;
        public string ResponseExceptionType { get; set; }
        public string ResponseExceptionMessage { get; set; }
        public DateTimeOffset ResponseDate { get; set; } = DateTimeOffset.UtcNow;
        
        public string Host { get; set; } = string.Empty;
        
        public double TotalSeconds { get; set; }
    }
}
