namespace App.Models.Config
{
    /// <summary>
    /// Конфигурация сбора метрик процессов
    /// </summary>
    public class ProcessResourceCollectConifg
    {
        /// <summary>
        /// Включен ли сбор метрик процессов
        /// </summary>
        public bool CollectingEnabled { get; set; } = true;

        /// <summary>
        /// Время хранения метрик процессов
        /// </summary>
        public int StorageTime { get; set; }
        /// <summary>
        /// Интервал сбор метрик процессов
        /// </summary>
        public int CollectWorkerInterval { get; set; }
        /// <summary>
        /// Интервал отправки метрик процессов
        /// </summary>
        public int SendWorkerInterval { get; set; }
        /// <summary>
        /// Лимиты сбора метрик процессов
        /// </summary>
        public ProcessResourceCollectLimits CollectLimits { get; set; }
        /// <summary>
        /// Включены ли ограничения для метрик процессов
        /// </summary>
        public bool LimitsEnabled { get; set; }
    }

    /// <summary>
    /// Лимиты сбора метрик процессов
    /// </summary>
    public class ProcessResourceCollectLimits
    {
        /// <summary>
        /// Thresholds below which process samples can be dropped; they apply only when
        /// LimitsEnabled is true.
        /// </summary>
        public float MinCpuUsagePercent { get; set; }
        public float MinMemoryUsagePercent { get; set; }
    }
}
