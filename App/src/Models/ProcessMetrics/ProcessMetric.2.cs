namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Метрика состояния процесса
    /// </summary>
    public class ProcessMetric
    {
        /// <summary>
        /// Идентификатор процесса
        /// </summary>
        public int ProcessId { get; set; }
        /// <summary>
        /// Имя процесса
        /// </summary>
        public string ProcessName { get; set; }
        /// <summary>
        /// Путь к исполняемому файлу
        /// </summary>
        public string ExecutablePath { get; set; }
        /// <summary>
        /// Процент использования процессора
        /// </summary>
        public float CpuUsage { get; set; }
        /// <summary>
        /// Использование памяти (как процент от общей физической памяти)
        /// </summary>
        public float MemoryUsage { get; set; }

    }
}
