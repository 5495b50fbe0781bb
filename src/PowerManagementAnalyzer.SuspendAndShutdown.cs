/*
 * Counts suspend and shutdown requests and measures suspend durations within a time window.
 * RunSuspendAndShutdownAnalysis checks that some input exists and builds a
 * SuspendAndShutdownEstimator. Its Analyze calls GetEventTimeline, which merges suspend, resume,
 * boot and shutdown marks into one list sorted by time. EstimateTimeline in the base class then
 * walks that list once, pairing each Suspend with the next Resume, and the resulting spans are
 * summed and bucketed by floored minutes. Any error during estimation, including an empty
 * timeline, is logged and yields an empty list.
 */
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace Torritix.TechHub.Plugins
{
    public partial class PowerManagementAnalyzer
    {
        [BaseAnalyzer.AnalysisDependencies]
        private record SuspendAndShutdownAnalyzerDependencies(
            IEnumerable<CollectionSample<SuspendResumeEvent>> SuspendResumeEvent,
            IEnumerable<CollectionSample<OsBootInfo>> OsBootInfo,
            IEnumerable<CollectionSample<OsRestartShutdownInfo>> OsRestartShutdownInfo);

        /// <summary>
        /// Holds the window bounds and logger shared with the derived estimator; EstimateTimeline
        /// keeps all its running state in locals, so calls do not affect each other.
        /// </summary>
        private class SuspendTimelineEstimator : DebugExProperty
        {
            /// <summary>
            /// Marks fed to EstimateTimeline; only a Suspend followed directly by a Resume produces
            /// a measured span.
            /// </summary>
            protected enum SuspendState
            {
                SystemOn,
                SystemOff,
                Suspend,
                Resume
            }

            /// <summary>
            /// NumS5Requests is filled from the count of SystemOff marks (shutdowns).
            /// </summary>
            protected record ParserResult(int NumSuspendRequests, int NumS5Requests, IEnumerable<TimeSpan> SuspendTimeBin);
            
            protected readonly DateTimeOffset _fromTime;
            protected readonly DateTimeOffset _toTime;
            private readonly IDtpLog _log;

            public SuspendTimelineEstimator(DateTimeOffset fromTime, DateTimeOffset toTime, IDtpLog log)
            {
                _log = log;
                _fromTime = fromTime;
                _toTime = toTime;
            }

            protected ParserResult EstimateTimeline(IEnumerable<(DateTimeOffset, SuspendState)> timeline)
            {
                ArgumentNullException.ThrowIfNull(timeline, nameof(timeline));

                if (!timeline.Any())
                    throw new DtpException("Timeline should not be empty");

                // Starting with laststate Suspend and sessionStart at _fromTime makes a Resume
                // that arrives first count as a suspend that began at the window start: with
                // fromTime 08:00 and a first Resume at 08:45, 45 minutes are recorded.
                var sessionStart = _fromTime;
                var laststate = SuspendState.Suspend;
                var lastTimestamp = DateTimeOffset.MinValue;
                var numSuspend = 0;
                var numShutdown = 0;
                List<TimeSpan> suspendTimeBin = new();
                foreach (var (timestamp, newState) in timeline)
                {
                    // The input must be sorted ascending; equal timestamps are allowed through.
                    if (timestamp < lastTimestamp)
                        throw new DtpException($"{nameof(EstimateTimeline)} - timestamp mistaken, last: {lastTimestamp.ToLocalTime()}, current: {timestamp.ToLocalTime()}");

                    // An exact repeat of the previous mark (same time and same state) is ignored
                    // so it is not counted twice.
                    if (timestamp == lastTimestamp && newState == laststate)
                        continue;

                    switch (newState)
                    {
                        case SuspendState.SystemOff:
                            // Each SystemOff that is not an exact repeat counts as a shutdown,
                            // whatever the previous state was.
                            numShutdown++;
                            break;
                        case SuspendState.Suspend:
                            // A Suspend right after SystemOff is only logged; it still opens a new
                            // span below.
                            if (laststate is SuspendState.SystemOff)
                                _log.Debug($"{nameof(EstimateTimeline)} - Get weird state (SystemOff -> Suspend)");
                            break;
                        case SuspendState.Resume:
                            if (laststate is SuspendState.SystemOn or SuspendState.SystemOff)
                                _log.Debug($"{nameof(EstimateTimeline)} - Get weird state ({laststate} -> Resume), skip resume state");
                            else if (laststate == SuspendState.Suspend)
                            {
                                // A zero-length span, where the Resume shares its Suspend's
                                // timestamp, is not recorded or counted.
                                if (sessionStart != default(DateTimeOffset) && sessionStart < timestamp)
                                {
                                    suspendTimeBin.Add(timestamp.Subtract(sessionStart));
                                    numSuspend++;
                                }
                            }

                            break;
                    }

                    // Only a Suspend opens a span, and any other mark clears it, so a Resume not
                    // directly after a Suspend adds nothing. Repeated Suspends restart the span:
                    // Suspend 10:00, Suspend 10:05, Resume 10:30 records 25 minutes.
                    sessionStart = (newState == SuspendState.Suspend) ? timestamp : default;
                    laststate = newState;
                    lastTimestamp = timestamp;
                }

                return new ParserResult(numSuspend, numShutdown, suspendTimeBin);
            }
        }

        private sealed class SuspendAndShutdownEstimator : SuspendTimelineEstimator
        {
            private readonly SuspendAndShutdownAnalyzerDependencies _dependencies;
            private readonly Timestamp _defaultDateTime;

            public SuspendAndShutdownEstimator(
                SuspendAndShutdownAnalyzerDependencies dependencies,
                DateTimeOffset fromTime,
                DateTimeOffset toTime, IDtpLog log) : base(fromTime, toTime, log)
            {
                _defaultDateTime = default(DateTime).ToUniversalTime().ToTimestamp();
                _dependencies = dependencies;
            }

            /// <summary>
            /// Samples are kept when their collection timestamp lies in the window, but each entry
            /// is placed at the time carried in its data. Boot and shutdown samples without a time
            /// are skipped. OrderBy is stable, so marks with equal times keep the order suspend,
            /// resume, boot, shutdown.
            /// </summary>
            private IEnumerable<(DateTimeOffset, SuspendState)> GetEventTimeline()
            {
                List<(DateTimeOffset, SuspendState)> timelines = new();

                // add SuspendResumeEvent-based timeline
                timelines.AddRange(
                    _dependencies?.SuspendResumeEvent
                                 ?.Where(x => x.Timestamp.Between(_fromTime, _toTime))
                                 .Where(x => x.Data.Type == SuspendResumeEventType.SuspendResumeEventPowersuspend
                                             || x.Data.Type == SuspendResumeEventType.SuspendResumeEventPowerhibernate
                                             || x.Data.Type == SuspendResumeEventType.SuspendResumeEventPowerstandby)
                                 .Select(x => (x.Data.Timestamp.ToDateTimeOffset(), SuspendState.Suspend)));

                // Resume events end a suspend span.
                timelines.AddRange(
                    _dependencies?.SuspendResumeEvent
                                 ?.Where(x => x.Timestamp.Between(_fromTime, _toTime))
                                 .Where(x => x.Data.Type == SuspendResumeEventType.SuspendResumeEventPowerresume)
                                 .Select(x => (x.Data.Timestamp.ToDateTimeOffset(), SuspendState.Resume)));

                // add OSBootInfo-based timeline
                timelines.AddRange(
                    _dependencies?.OsBootInfo
                                 ?.Where(x => x.Timestamp.Between(_fromTime, _toTime) && x.Data.LastStartTime != null)
                                 .Select(x => (x.Data.LastStartTime.ToDateTimeOffset(), SuspendState.SystemOn)));

                // add OSRestartShutdownInfo-based timeline
                timelines.AddRange(
                    _dependencies?.OsRestartShutdownInfo
                                 ?.Where(x => x.Timestamp.Between(_fromTime, _toTime) && x.Data.LastShutdownTime != null)
                                 .Select(x => (x.Data.LastShutdownTime.ToDateTimeOffset(), SuspendState.SystemOff)));

                // sort
                return timelines.OrderBy(x => x.Item1);
            }

            public SuspendAndShutdownAnalysis Analyze()
            {
                var result = EstimateTimeline(GetEventTimeline());

                // Spans are floored to whole minutes before bucketing, so a span of 29 minutes 59
                // seconds falls in the 0–29 range.
                var statistics = result.SuspendTimeBin.Select(x => Math.Floor(x.TotalMinutes)).ComputeStatistics();

                return new SuspendAndShutdownAnalysis
                {
                    TotalSuspendTime = new TimeSpan(result.SuspendTimeBin.Sum(x => x.Ticks)).ToDuration(),
                    SuspendRequestsCounter = (uint)result.NumSuspendRequests,
                    ShutdownRequestsCounter = (uint)result.NumS5Requests,
                    SuspendEventBin0To30Mins = (uint)statistics.Distribution.SumInRange(0, 29, true, true),
                    SuspendEventBin30To60Mins = (uint)statistics.Distribution.SumInRange(30, 59, true, true),
                    SuspendEventBin60To120Mins = (uint)statistics.Distribution.SumInRange(60, 119, true, true),
                    SuspendEventBin120To240Mins = (uint)statistics.Distribution.SumInRange(120, 239, true, true),
                    SuspendEventBin240To480Mins = (uint)statistics.Distribution.SumInRange(240, 479, true, true),
                    SuspendEventBin480To960Mins = (uint)statistics.Distribution.SumInRange(480, 959, true, true),
                    SuspendEventBinGreaterThanOrEqualTo960Mins = (uint)statistics.Distribution.SumOverRange(959),
                };
            }
        }

        [BaseAnalyzer.AnalysisMethod]
        private List<AnalysisDatatypeItem<SuspendAndShutdownAnalysis>>
            RunSuspendAndShutdownAnalysis(ItemId itemId,
                                          DateTimeOffset fromTime,
                                          DateTimeOffset toTime,
                                          SuspendAndShutdownAnalyzerDependencies dependencies, 
                                          CancellationToken ct)
        {
            // Input is rejected only when all three streams are empty; any one non-empty stream,
            // such as boot data alone, is enough to proceed.
            if (dependencies?.OsBootInfo.Any() != true)
            {
                if (!dependencies.OsRestartShutdownInfo.Any()
                    && !dependencies.SuspendResumeEvent.Any())
                {
                    throw new InsufficientAnalyticsDependenciesException(
                        "None of OsBootInfo, OsRestartShutdownInfo, and ModernStandbyData data for analytics");
                }
            }

            _log.Trace($"{nameof(RunSuspendAndShutdownAnalysis)}: Analyze modern standby/suspend and S5 fromTime = {fromTime}, toTime = {toTime}");

            try
            {
                // A fresh estimator is built per call. If window filtering leaves no marks,
                // EstimateTimeline throws, and that lands in the catch below.
                var analysis = new SuspendAndShutdownEstimator(dependencies, fromTime, toTime, _log).Analyze();

                return new List<AnalysisDatatypeItem<SuspendAndShutdownAnalysis>>
                {
                    new(analysis, new ItemId(nameof(SuspendAndShutdownAnalysis)), DateTimeOffset.UtcNow),
                };
            }
            catch (Exception e)
            {
                _log.Error(SuspendAndShutdownAnalysisErrorMsg).Debug(e);
                return new List<AnalysisDatatypeItem<SuspendAndShutdownAnalysis>>();
            }
        }
    }
}
