namespace App.Models.Config
{
    /// <summary>
    /// Конфигурация сбора системных метрик
    /// </summary>
    public class SystemMetricsCollectConfig
    {
        /// <summary>
        /// Включен ли сбор метрик
        /// </summary>
        public bool CollectingEnabled { get; set; } = true;


        /// <summary>
        /// Интервал сбора метрик
        /// </summary>
        public int CollectWorkerInterval { get; set; }
        /// <summary>
        /// Интервал отправки метрик
        /// </summary>
        public int SendWorkerInterval { get; set; }
        /// <summary>
        /// Лимиты сбора системных метрик
        /// </summary>
        public SystemMetricsCollectLimits CollectLimits { get; set; }
        /// <summary>
        /// Включены ли ограничения для метрик
        /// </summary>
        public bool LimitsEnabled { get; set; }
    }

    /// <summary>
    /// Per-metric thresholds; they apply only when SystemMetricsCollectConfig.LimitsEnabled is
    /// true.
    /// </summary>
    public class SystemMetricsCollectLimits
    {
        public float MinCpuUsagePercent { get; set; }
        public float MinMemoryUsagePercent { get; set; }
        public float MinDiskTimePercent { get; set; }
        public float MinNetworkSentMB { get; set; }
        public float MinNetworkReceivedMB { get; set; }
    }
}
