using System;

namespace MqCenCore
{
    /// <summary>How one run of an import rule goes: its log and counters, its time range, its items.</summary>
    public class ImportProcessParameters
    {
        public ImportProcessParameters()
        {
            LogNumber = 1;
            ResetCountersOnStart = true;
            EraseLogOnStart = true;
            ImportFromTS = DateTime.MaxValue;
            ImportUntilTS = DateTime.MaxValue;
        }

        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; }
        public bool UseImportContinuation { get; set; }
        public int LogNumber { get; set; }
        public bool ResetCountersOnStart { get; set; }
        public bool EraseLogOnStart { get; set; }
        /// <summary>DateTime.MaxValue when not set.</summary>
        public DateTime ImportFromTS { get; set; }
        public DateTime ImportUntilTS { get; set; }
        public string FirstLogHeader { get; set; }
        public bool QueryNewEntitiesOnly { get; set; }
        public string ImportItemOnly { get; set; }
    }
}
