/*
 * Produces one lid analysis per run, reusing the battery analysis's state estimator with lid open
 * mapped to the on state and lid closed to the off state. RunLidStateAnalysis first checks that
 * lid samples or lid change events exist. ConvertSamples then merges lid states, lid change
 * events, boot and shutdown times, and service status inside the window into (time, event,
 * interval) entries. The open and closed contexts returned by StateTimeEstimationHelper.Estimate
 * supply the hours and transition count. Failures after validation are logged and return an empty
 * list.
 */
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    public partial class PowerManagementAnalyzer
    {
        /// <summary>
        /// Same shape as the battery dependencies, with lid streams in place of power streams; all
        /// five must be non-null, but ServiceStatus may be empty here.
        /// </summary>
        [BaseAnalyzer.AnalysisDependencies]
        private record LidStateAnalyzerDependencies(
            IEnumerable<CollectionSample<OsBootInfo>> OsBootInfo,
            IEnumerable<CollectionSample<OsRestartShutdownInfo>> OsRestartShutdownInfo,
            IEnumerable<CollectionSample<ServiceStatus>> ServiceStatus,
            IEnumerable<CollectionSample<LidState>> LidState,
            IEnumerable<CollectionSample<LidStateChangeEvent>> LidEvent);

        [BaseAnalyzer.AnalysisMethod]
        private List<AnalysisDatatypeItem<LidStateAnalysis>> RunLidStateAnalysis(ItemId itemId,
                                                                                DateTimeOffset fromTime, 
                                                                                DateTimeOffset toTime,
                                                                                LidStateAnalyzerDependencies dependencies, 
                                                                                CancellationToken ct)
        {
            if (dependencies == null
                || dependencies.LidEvent == null
                || dependencies.LidState == null
                || dependencies.ServiceStatus == null
                || dependencies.OsBootInfo == null
                || dependencies.OsRestartShutdownInfo == null)
                throw new ArgumentNullException($"{nameof(dependencies)} or its fields");

            // At least one lid stream must have samples, whatever their timestamps; boot, shutdown
            // and service data alone are rejected.
            if (!dependencies.LidState.Any() && !dependencies.LidEvent.Any())
                throw new InsufficientAnalyticsDependenciesException("Not enough LidState or LidStateChangeEvent");

            _log.Trace($"{nameof(RunLidStateAnalysis)}: Analyze lid fromTime = {fromTime}, toTime = {toTime}");

            var retVal = new List<AnalysisDatatypeItem<LidStateAnalysis>>();

            try
            {
                // Convert samples as input of the estimator
                var lidStateTimeline = ConvertSamples(dependencies, fromTime, toTime);
                // The estimator gets the default ServiceStatus collection interval, the same value
                // the battery analysis passes.
                var estimatedInterval = new ServiceStatus().Metadata.DefaultCollectionInterval;
                // The third context is deconstructed but nothing reads it, so skipped time adds to
                // neither open nor closed hours.
                var (lidStateContextOpen, lidStateContextClose, lidStateContextSkip) 
                                                    = StateTimeEstimationHelper.Estimate(fromTime, toTime, lidStateTimeline,
                                                        estimatedInterval, (x) => { _log.Trace(x); });

                // LidTransitions adds the transition counts of both contexts, whereas the battery
                // analysis reports only the on context's count.
                var lidStateAnalysis = new LidStateAnalysis
                {
                    LidTransitions = lidStateContextOpen.TransitionCount + lidStateContextClose.TransitionCount,
                    LidHoursOpen = (float)lidStateContextOpen.Sessions.Sum(session => session.EstimatedLength.TotalHours),
                    LidHoursClosed = (float)lidStateContextClose.Sessions.Sum(session => session.EstimatedLength.TotalHours),
                };

                retVal.Add(new AnalysisDatatypeItem<LidStateAnalysis>(lidStateAnalysis, new ItemId(nameof(LidStateAnalysis)), DateTimeOffset.UtcNow));
            }
            catch (Exception e)
            {
                // Exceptions raised in the try block are logged here, and the method then falls
                // through to return the empty list.
                _log.Error(LidStateAnalysisErrorMsg).Debug(e);
            }

            return retVal;
        }

        /// <summary>
        /// Selected over the battery overload by the dependency record type, and it mirrors that
        /// conversion. LidState samples are placed at their collection timestamp, while change
        /// events use the timestamp inside their data. States other than Open and Close are
        /// dropped, as are entries with a null time, since lifted comparisons with null are false.
        /// </summary>
        private IEnumerable<(DateTimeOffset, StateTimeEstimationHelper.Event, TimeSpan?)> ConvertSamples(LidStateAnalyzerDependencies dependencies, 
                                                                                        DateTimeOffset fromTime, DateTimeOffset toTime)
        {
            // Populate by LidState time series
            var lidStateTimeline = dependencies.LidState
                                        .Select(x => (x.Timestamp, x.Data.State))
                                        .Where(x => x.Timestamp >= fromTime && x.Timestamp <= toTime
                                                    &&
                                                    (x.State == LidState.Types.StateType.Open || x.State == LidState.Types.StateType.Close)
                                            )
                                        .Select(x => (x.Timestamp,
                                            x.State == LidState.Types.StateType.Open
                                            ? StateTimeEstimationHelper.Event.StateOn
                                            : StateTimeEstimationHelper.Event.StateOff,
                                    default(TimeSpan?))).ToList();

            // Populate by LidState change event time series
            lidStateTimeline.AddRange(
                            dependencies.LidEvent
                                        .Select(x => (x.Data.Timestamp?.ToDateTimeOffset(), x.Data.StateChange))
                                        .Where(x => x.Item1 >= fromTime && x.Item1 <= toTime
                                                    &&
                                                    (x.StateChange is LidStateChangeEvent.Types.ChangeType.Open or LidStateChangeEvent.Types.ChangeType.Close)
                                            )
                                        .Select(x => (x.Item1.Value,
                                            x.StateChange == LidStateChangeEvent.Types.ChangeType.Open
                                            ? StateTimeEstimationHelper.Event.StateChangeOn
                                            : StateTimeEstimationHelper.Event.StateChangeOff,
                                    default(TimeSpan?))));

            // Populate by OsBootInfo
            lidStateTimeline.AddRange(dependencies
                                                    .OsBootInfo
                                                    .Select(x => x.Data.LastStartTime?.ToDateTimeOffset())
                                                    .Where((t) => t >= fromTime && t <= toTime)
                                                    .Select(t => (t.Value, StateTimeEstimationHelper.Event.DeviceOn, default(TimeSpan?))));

            // Populate by OsRestartShutdownInfo
            lidStateTimeline.AddRange(dependencies
                                                    .OsRestartShutdownInfo
                                                    .Select(x => x.Data.LastShutdownTime?.ToDateTimeOffset())
                                                    .Where((t) => t >= fromTime && t <= toTime)
                                                    .Select(t => (t.Value, StateTimeEstimationHelper.Event.DeviceOff, default(TimeSpan?))));

            // Populate by ServiceStatus
            lidStateTimeline.AddRange(dependencies
                                                    .ServiceStatus
                                                    .Select(x => (x.Data.Timestamp?.ToDateTimeOffset(), x.Data.Status, x.Interval))
                                                    .Where(x => x.Item1 >= fromTime && x.Item1 <= toTime
                                                        && (x.Item2 is ServiceStatus.Types.StatusType.Running))
                                                    .Select(x => (x.Item1.Value, StateTimeEstimationHelper.Event.DcsOn, x.Item3)));

            // Started maps to DeviceOn and Paused to DeviceOff; Running samples were already added
            // above as DcsOn with their interval, so each ServiceStatus sample yields at most one
            // entry.
            lidStateTimeline.AddRange(dependencies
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
            // The list is returned unsorted, in source order: lid states, lid events, boots,
            // shutdowns, Running entries, then Started and Paused entries.
            return lidStateTimeline;
        }
    }
}
