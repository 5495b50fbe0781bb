/*
 * Checks the suspend-and-shutdown analysis of the power-management plug-in. Suspend, hibernate and
 * standby events each open a span that the next resume closes. The asserts then check the span
 * count, the summed time and the length bins, plus shutdown counts taken from shutdown samples.
 * The last test sets an empty sample list, which throws, against samples lying only outside the
 * window, which give an empty result.
 */
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Plugins;
using Xunit;
using static Tests.Samples;

namespace Tests
{
    public class SuspendAndShutdownTests
    {
        /// <summary>
        /// Single throws unless exactly one item comes back, so the empty-result case calls
        /// Analyzer directly instead.
        /// </summary>
        private static SuspendAndShutdownAnalysis Analyze(params object[] samples) =>
            Analyzer().Analyze<SuspendAndShutdownAnalysis>(Day, Day.AddDays(1), samples).Single().Data;

        private static object Event(DateTimeOffset time, SuspendResumeEventType type) =>
            Sample(time, new SuspendResumeEvent { Timestamp = time.ToTimestamp(), Type = type });

        [Fact]
        public void SuspendSpansAreCountedSummedAndBucketed()
        {
            // Suspend at 9:00 to resume at 9:20 is 20 minutes. Hibernate at 12:00 to resume at
            // 13:30 is 90 minutes.
            var analysis = Analyze(
                Event(At(9), SuspendResumeEventType.SuspendResumeEventPowersuspend),
                Event(At(9, 20), SuspendResumeEventType.SuspendResumeEventPowerresume),
                Event(At(12), SuspendResumeEventType.SuspendResumeEventPowerhibernate),
                Event(At(13, 30), SuspendResumeEventType.SuspendResumeEventPowerresume));

            // Hibernate counts as a suspend request too, giving 2. The 20 and 90 minutes sum to
            // 110 and fill the 0-to-30 and 60-to-120 bins.
            Assert.Equal(2u, analysis.SuspendRequestsCounter);
            Assert.Equal(TimeSpan.FromMinutes(110), analysis.TotalSuspendTime.ToTimeSpan());
            Assert.Equal(1u, analysis.SuspendEventBin0To30Mins);
            Assert.Equal(1u, analysis.SuspendEventBin60To120Mins);
        }

        [Fact]
        public void StandbyStartsASuspendSpan()
        {
            // Standby at 13:00 and resume at 14:00 make one request and one hour of suspend time.
            var analysis = Analyze(
                Event(At(13), SuspendResumeEventType.SuspendResumeEventPowerstandby),
                Event(At(14), SuspendResumeEventType.SuspendResumeEventPowerresume));

            Assert.Equal(1u, analysis.SuspendRequestsCounter);
            Assert.Equal(TimeSpan.FromHours(1), analysis.TotalSuspendTime.ToTimeSpan());
        }

        [Fact]
        public void ShutdownsAreCountedFromShutdownMarks()
        {
            // The sample is collected at 20:00 and marks a shutdown at 19:00; both lie inside the
            // day.
            var analysis = Analyze(Sample(At(20), new OsRestartShutdownInfo { LastShutdownTime = At(19).ToTimestamp() }));

            Assert.Equal(1u, analysis.ShutdownRequestsCounter);
        }

        [Fact]
        public void NoSamplesThrowAndSamplesOutsideTheWindowGiveNothing()
        {
            // With no samples at all, the analysis throws.
            Assert.Throws<InsufficientAnalyticsDependenciesException>(
                () => Analyzer().Analyze<SuspendAndShutdownAnalysis>(Day, Day.AddDays(1), new object[0]));

            var outside = Day.AddDays(2);
            // Samples that exist but lie two days past the start give an empty list, not an
            // exception.
            Assert.Empty(Analyzer().Analyze<SuspendAndShutdownAnalysis>(Day, Day.AddDays(1), new object[]
            {
                Event(outside, SuspendResumeEventType.SuspendResumeEventPowersuspend),
                Sample(outside, new OsBootInfo { LastStartTime = outside.ToTimestamp() }),
            }));
        }
    }
}
