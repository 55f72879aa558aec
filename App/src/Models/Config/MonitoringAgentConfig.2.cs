namespace App.Models.Config
{
    /// <summary>
    /// Конфигурация агенда мониторинга
    /// </summary>
    public class MonitoringAgentConfig
    {
        /// <summary>
        /// Время хранения системных метрик
        /// </summary>
        public int StorageTime { get; set; }
        /// <summary>
        /// Конфигурация сбора системных метрик
        /// </summary>
        public SystemMetricsCollectConfig SystemMetricsCollectConfig { get; set; }
        /// <summary>
        /// Конфигурация сбора метрик процессов
        /// </summary>
        public ProcessResourceCollectConifg ProcessResourceCollectConifg { get; set; }
    }
}
