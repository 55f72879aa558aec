using System;

namespace App.Models
{
    /// <summary>
    /// One diagnostic check result: component key, diagnostic key, success flag, description and
    /// execution time. Both ids, including TerminalId, default to new random GUIDs, and the strings
    /// default to empty.
    /// </summary>
    public class DiagnosticItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TerminalId { get; set; } = Guid.NewGuid();

        public string ComponentKey { get; set; } = string.Empty;
        public string DiagnosticKey { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Description { get; set; } = string.Empty;
        public DateTimeOffset ExecutionTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
