/*
 * Turns per-prefab PerformanceRecord entries into a single text report, ordered by the chosen
 * ReportOrder with the largest value first, and prints it to the Unity log together with device
 * and FX-setting details.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text;
using System.Diagnostics;

namespace Client {
    public class GameObjectsPoolPerformanceInfo : MonoBehaviour {
        public Dictionary<string, GameObjectsPool.PerformanceRecord> PerformanceRecords =
            new Dictionary<string, GameObjectsPool.PerformanceRecord>();

        public void LogReport(ReportOrder order) {
            var debugText = new StringBuilder();
            debugText.AppendLine("Performance Report: " + order);
            debugText.AppendFormat("System info: {0} {1} FX Enabled: {2}\n", SystemInfo.deviceModel, SystemInfo.deviceUniqueIdentifier, Director.Instance.GameConfig.GameSettings.FXEnabled.Get());
            // MaxAliveCount is the default sort key. TotalInstantiateTime multiplies average by
            // count, so 2000 average ticks × 5 instantiations gives 10000.
            foreach (var kv in PerformanceRecords.OrderByDescending(kv => {
                long value = kv.Value.MaxAliveCount;
                switch (order) {
                    case ReportOrder.AverageInstantiateTime:
                        value = kv.Value.AverageInstantiateTicks;
                        break;
                    case ReportOrder.TotalInstantiateTime:
                        value = kv.Value.AverageInstantiateTicks * kv.Value.InstantiateCount;
                        break;
                }
                return value;
            })) {
                var record = kv.Value;
                debugText.AppendLine(kv.Key);
                debugText.AppendLine("  Max Alive Count: " + record.MaxAliveCount);
                // Dividing Stopwatch ticks by Stopwatch.Frequency gives seconds.
                debugText.AppendLine("  Average Instantiate Time: " +
                                     (record.AverageInstantiateTicks/(float)Stopwatch.Frequency));
                debugText.AppendLine("  Total Instantiate Time: " +
                                     ((record.AverageInstantiateTicks*record.InstantiateCount)/(float)Stopwatch.Frequency));
            }
            print(debugText.ToString());
        }

        public enum ReportOrder {
            AverageInstantiateTime, TotalInstantiateTime, MaxAliveCount
        };
    }
}
