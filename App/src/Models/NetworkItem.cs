using System;

namespace App.Models
{
    /// <summary>
    /// One network measurement for a URL: duration in seconds, content length and speed in Kbps.
    /// Both ids default to new GUIDs, and ExecutionTime defaults to the current UTC time.
    /// </summary>
    public class NetworkItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TerminalId { get; set; } = Guid.NewGuid();

        public string Url { get; set; } = string.Empty;
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
        public double TotalSeconds { get; set; }
        public double ContentLength { get; set; }
        public double SpeedKbps { get; set; }
    }
}
