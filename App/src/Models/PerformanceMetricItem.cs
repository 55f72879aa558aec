using System;

namespace App.Models
{
    /// <summary>
    /// A single performance reading, identified by category and parameter, with its value and UTC
    /// time. Both ids default to new random GUIDs.
    /// </summary>
    public class PerformanceMetricItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TerminalId { get; set; } = Guid.NewGuid();

        public string Category { get; set; }
        public string Parameter { get; set; }
        public double Value { get; set; }
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
