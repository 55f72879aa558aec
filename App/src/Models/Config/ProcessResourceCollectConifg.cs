namespace App.Models.Config
{
    /// <summary>
    /// Per-process collection settings: storage time, worker intervals, and minimum CPU and memory
    /// limits with their own switch. Collection is enabled by default.
    /// </summary>
    public class ProcessResourceCollectConifg
    {
        public int StorageTime { get; set; }

        public bool CollectingEnabled { get; set; } = true;

        public int CollectWorkerInterval { get; set; }

        public int SendWorkerInterval { get; set; }

        public ProcessResourceCollectLimits CollectLimits { get; set; }

        public bool LimitsEnabled { get; set; }
    }
}
