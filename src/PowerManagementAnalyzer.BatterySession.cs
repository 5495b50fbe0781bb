/*
 * Produces one battery-session analysis per run. RunBatterySessionAnalysis validates the
 * dependencies, and ConvertSamples flattens everything inside the time window into one list of
 * (time, event, interval) entries: power-source samples, power-source change events, boot and
 * shutdown times, and service-status samples. Analyze hands that list to
 * StateTimeEstimationHelper.Estimate. AC power is mapped to the on state and battery power to the
 * off state, so Analyze reads AC hours from the first returned context, battery hours and session
 * buckets from the second, and adds skipped hours to the total only. Any failure after validation
 * is logged and yields an empty result list.
 */
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Datatypes;
using System.Collections.Generic;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System.Threading;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Common.Utilities.Helpers;
using System;
using System.Linq;
using Torritix.TechHub.Common.Utilities;

namespace Torritix.TechHub.Plugins
{
    public partial class PowerManagementAnalyzer
    {
        /// <summary>
        /// Bundles the five sample streams the analyzer framework supplies to
        /// RunBatterySessionAnalysis; every collection must be non-null, and only ServiceStatus
        /// must also be non-empty.
        /// </summary>
        [BaseAnalyzer.AnalysisDependencies]
        private record BatterySessionAnalyzerDependencies(
            IEnumerable<CollectionSample<OsBootInfo>> OsBootInfo,
            IEnumerable<CollectionSample<OsRestartShutdownInfo>> OsRestartShutdownInfo,
            IEnumerable<CollectionSample<ServiceStatus>> ServiceStatus,
            IEnumerable<CollectionSample<PowerSource>> PowerSource,
            IEnumerable<CollectionSample<PowerSourceChangeEvent>> PowerEvent);

        [BaseAnalyzer.AnalysisMethod]
        private List<AnalysisDatatypeItem<BatterySessionAnalysis>>
            RunBatterySessionAnalysis(ItemId itemId, 
                                      DateTimeOffset fromTime, 
                                      DateTimeOffset toTime, 
                                      BatterySessionAnalyzerDependencies dependencies,
                                      CancellationToken ct)
        {
            // Validation happens outside the try block, so a null record or null collection, and
            // an empty ServiceStatus below, propagate to the caller instead of being logged and
            // swallowed.
            if (dependencies == null
                || dependencies.OsBootInfo == null
                || dependencies.OsRestartShutdownInfo == null
                || dependencies.ServiceStatus == null
                || dependencies.PowerSource == null
                || dependencies.PowerEvent == null)
                throw new ArgumentNullException($"{nameof(dependencies)} or its fields");

            // ServiceStatus is the one stream that must hold samples; power-source data may be
            // absent, in which case only total hours are reported.
            if (!dependencies.ServiceStatus.Any())
                throw new InsufficientAnalyticsDependenciesException("Not enough ServiceStatus");

            _log.Trace($"{nameof(RunBatterySessionAnalysis)}: Analyze Battery Session fromTime = {fromTime}, toTime = {toTime}");

            var retVal = new List<AnalysisDatatypeItem<BatterySessionAnalysis>>();

            try
            {
                // Checked over the whole input, not the window, so power samples that all fall
                // outside fromTime..toTime still count as present and lead to the full result
                // shape.
                bool isAnyPowerSamples = dependencies.PowerSource.Any() || dependencies.PowerEvent.Any();
                
                var batterySessionAnalysis = Analyze(dependencies, fromTime, toTime, isAnyPowerSamples);
                // The item is stamped with the current UTC time rather than with either window
                // bound.
                retVal.Add(new AnalysisDatatypeItem<BatterySessionAnalysis>(batterySessionAnalysis, new ItemId(nameof(BatterySessionAnalysis)), DateTimeOffset.UtcNow));
            }
            catch (Exception e)
            {
                // Any exception from conversion or estimation ends here, so the caller gets an
                // empty list instead of a partial analysis.
                _log.Error(BatterySessionAnalysisErrorMsg).Debug(e);
            }

            return retVal;
        }

        /// <summary>
        /// Entries are appended source by source and are not sorted here. A comparison such as
        /// x.Item1 &gt;= fromTime is false when the nullable timestamp is null, so samples without
        /// a time are dropped before .Value is read. Only ServiceStatus Running entries carry an
        /// interval, taken from the sample itself; every other entry passes null.
        /// </summary>
        private IEnumerable<(DateTimeOffset, StateTimeEstimationHelper.Event, TimeSpan?)>
            ConvertSamples(BatterySessionAnalyzerDependencies dependencies, DateTimeOffset fromTime, DateTimeOffset toTime)
        {
            // Populate by PowerSource time series
            var pwrSourceTimeline = dependencies.PowerSource
                                                .Select(x => (x.Timestamp, x.Data.State))
                                                .Where(x => x.Timestamp >= fromTime && x.Timestamp <= toTime
                                                            && 
                                                            (x.State == PowerStatus.AcPower || x.State == PowerStatus.BatteryPower)
                                                    )
                                                .Select(x => (x.Timestamp, 
                                                    x.State == PowerStatus.AcPower
                                                    ? StateTimeEstimationHelper.Event.StateOn
                                                    : StateTimeEstimationHelper.Event.StateOff,
                                            default(TimeSpan?)))
                                                .ToList();

            // Populate by PowerSource change event time series
            pwrSourceTimeline.AddRange(
                                    dependencies.PowerEvent
                                                .Select(x => (x.Data.Timestamp?.ToDateTimeOffset(), x.Data.StateChange))
                                                .Where(x => x.Item1 >= fromTime && x.Item1 <= toTime
                                                            &&
                                                            (x.StateChange == PowerStatus.AcPower || x.StateChange == PowerStatus.BatteryPower)
                                                    )
                                                .Select(x => (x.Item1.Value,
                                                    x.StateChange == PowerStatus.AcPower
                                                    ? StateTimeEstimationHelper.Event.StateChangeOn
                                                    : StateTimeEstimationHelper.Event.StateChangeOff,
                                            default(TimeSpan?)))
                            );

            // Populate by OsBootInfo
            pwrSourceTimeline.AddRange(dependencies
                                                    .OsBootInfo
                                                    .Select(x => x.Data.LastStartTime?.ToDateTimeOffset())
                                                    .Where((t) => t >= fromTime && t <= toTime)
                                                    .Select(t => (t.Value, StateTimeEstimationHelper.Event.DeviceOn, default(TimeSpan?))));

            // Populate by OsRestartShutdownInfo
            pwrSourceTimeline.AddRange(dependencies
                                                    .OsRestartShutdownInfo
                                                    .Select(x => x.Data.LastShutdownTime?.ToDateTimeOffset())
                                                    .Where((t) => t >= fromTime && t <= toTime)
                                                    .Select(t => (t.Value, StateTimeEstimationHelper.Event.DeviceOff, default(TimeSpan?))));

            // Populate by ServiceStatus
            pwrSourceTimeline.AddRange(dependencies
                                                    .ServiceStatus
                                                    .Select(x => (x.Data.Timestamp?.ToDateTimeOffset(), x.Data.Status, x.Interval))
                                                    .Where(x => x.Item1 >= fromTime && x.Item1 <= toTime
                                                        && (x.Item2 is ServiceStatus.Types.StatusType.Running))
                                                    .Select(x => (x.Item1.Value, StateTimeEstimationHelper.Event.DcsOn, x.Item3)));

            // A second pass over ServiceStatus turns Started into DeviceOn and Paused into
            // DeviceOff; statuses other than Running, Started and Paused contribute nothing to the
            // timeline.
            pwrSourceTimeline.AddRange(dependencies
                                                    .ServiceStatus
                                                    .Select(x => (x.Data.Timestamp?.ToDateTimeOffset(), x.Data.Status))
                                                    .Where(x => x.Item1 >= fromTime && x.Item1 <= toTime
                                                        && (x.Item2 is ServiceStatus.Types.StatusType.Started or ServiceStatus.Types.StatusType.Paused))
                                                    .Select(x => (x.Item1.Value,
                                                    x.Item2 switch
                                                    {
                                                        ServiceStatus.Types.StatusType.Started => StateTimeEstimationHelper.Event.DeviceOn,
                                                        _ => StateTimeEstimationHelper.Event.DeviceOff,
                                                    }, default(TimeSpan?))));
            return pwrSourceTimeline;
        }

        /// <summary>
        /// isAnyPowerSamples decides the result shape: without power data only HoursOn is set, and
        /// the AC, battery, count and bucket fields keep their defaults.
        /// </summary>
        private BatterySessionAnalysis Analyze(BatterySessionAnalyzerDependencies dependencies, DateTimeOffset fromTime, DateTimeOffset toTime, bool isAnyPowerSamples)
        {
            // Convert samples as input of the estimator
            var estimatedInterval = new ServiceStatus().Metadata.DefaultCollectionInterval;
            var pwrSourceTimeline = ConvertSamples(dependencies, fromTime, toTime);
            // The estimator receives the default ServiceStatus collection interval alongside the
            // timeline, and its trace messages are routed to this plugin's log.
            var (powerStateContextOn, powerStateContextOff, powerStateContextSkip) 
                                                = StateTimeEstimationHelper.Estimate(fromTime, toTime, pwrSourceTimeline,
                                                                estimatedInterval, (x) => { _log.Trace(x); });

            
            float hoursOnAc = (float)powerStateContextOn.Sessions.Sum(s => s.EstimatedLength.TotalHours);
            float hoursOnBattery = (float)powerStateContextOff.Sessions.Sum(s => s.EstimatedLength.TotalHours);
            // The skip context may be null, in which case it contributes 0 hours.
            float hoursOnSkipped = (float)(powerStateContextSkip?.Sessions.Sum(s => s.EstimatedLength.TotalHours) ?? 0d);

            // Skipped time counts toward HoursOn but not toward HoursOnAc or HoursOnBattery, so
            // HoursOn can exceed the sum of those two.
            float hoursOnCombined = hoursOnAc + hoursOnBattery + hoursOnSkipped;
            if (!isAnyPowerSamples)
            {
                return new BatterySessionAnalysis
                {
                    HoursOn = hoursOnCombined,
                };
            }

            // Each battery session length is floored to whole minutes before bucketing. A
            // 29.9-minute session becomes 29 and lands in the 0–29 range, and a 59.5-minute
            // session becomes 59 rather than falling between two ranges.
            var computedStatistics = powerStateContextOff.Sessions.Select(s => Math.Floor(s.EstimatedLength.TotalMinutes)).ComputeStatistics();  //puts in bucket
            // NumberOfAcInsertion is the on (AC) context's transition count, while
            // NumberOfBatterySession counts off (battery) sessions, so the two values need not
            // match.
            return new BatterySessionAnalysis
            {
                HoursOn = hoursOnCombined,
                HoursOnAc = hoursOnAc,
                HoursOnBattery = hoursOnBattery,
                NumberOfAcInsertion = powerStateContextOn.TransitionCount,
                NumberOfBatterySession = powerStateContextOff.Sessions.Count(),
                BatterySession0To30Mins = computedStatistics.Distribution.SumInRange(0,29,true,true), 
                BatterySession31MinsTo1Hr = computedStatistics.Distribution.SumInRange(30,59,true,true),
                BatterySession1HrTo2Hrs = computedStatistics.Distribution.SumInRange(60,119,true,true),
                BatterySession2HrsTo3Hrs = computedStatistics.Distribution.SumInRange(120,179,true,true),
                BatterySession3HrsTo4Hrs = computedStatistics.Distribution.SumInRange(180,239,true,true), 
                BatterySession4HrsTo6Hrs = computedStatistics.Distribution.SumInRange(240,359,true,true), 
                BatterySession6HrsTo8Hrs = computedStatistics.Distribution.SumInRange(360,479,true,true), 
                BatterySession8HrsTo12Hrs = computedStatistics.Distribution.SumInRange(480,719,true,true), 
                BatterySessionGreaterThanOrEqualTo12Hrs = computedStatistics.Distribution.SumOverRange(719),
            };
        }
    }
}
