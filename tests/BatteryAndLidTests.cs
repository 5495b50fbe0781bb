/*
 * Checks the battery-session and lid analyses of the power-management plug-in on made-up days of
 * samples. Service-status samples set the span the asserts count as time on, and power-source or
 * lid samples split that span into sessions whose totals, counts and length buckets are asserted.
 * Each helper either builds one kind of sample or runs one analysis over a window that starts at
 * the shared Day. The throw tests show which sample kinds an analysis cannot do without.
 */
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Xunit;
using static Tests.Samples;
using StatusType = Torritix.TechHub.Datatypes.ServiceStatus.Types.StatusType;

namespace Tests
{
    public class BatteryAndLidTests
    {
        /// <summary>
        /// Both the spacing and the interval of the Running samples, so consecutive samples cover
        /// time without gaps; the gap test below relies on a session ending one Quarter after the
        /// last sample.
        /// </summary>
        private static readonly TimeSpan Quarter = TimeSpan.FromMinutes(15);

        /// <summary>
        /// The interval stays null unless one is passed, so Started and Paused samples carry none.
        /// </summary>
        private static object Service(DateTimeOffset time, StatusType status, TimeSpan? interval = null) =>
            Sample(time, new ServiceStatus { Timestamp = time.ToTimestamp(), Status = status }, interval);

        /// <summary>
        /// Started at from, Running every 15 minutes from from + 15 minutes to the last quarter
        /// before to, and Paused at to.
        /// </summary>
        private static List<object> Workday(DateTimeOffset from, DateTimeOffset to)
        {
            // For Workday(At(8), At(17)), the loop adds Running samples at 8:15 through 16:45, and
            // the asserts expect 9 hours on.
            var samples = new List<object> { Service(from, StatusType.Started), Service(to, StatusType.Paused) };
            for (var time = from + Quarter; time < to; time += Quarter)
                samples.Add(Running(time, Quarter));
            return samples;
        }

        private static object Running(DateTimeOffset time, TimeSpan interval) => Service(time, StatusType.Running, interval);

        private static object Power(DateTimeOffset time, PowerStatus state) => Sample(time, new PowerSource { State = state });

        private static object PowerChange(DateTimeOffset time, PowerStatus state) =>
            Sample(time, new PowerSourceChangeEvent { Timestamp = time.ToTimestamp(), StateChange = state });

        /// <summary>
        /// Single throws unless the analysis yields exactly one item. Pass days greater than 1 when
        /// a session runs past the first day.
        /// </summary>
        private static BatterySessionAnalysis Battery(IEnumerable<object> samples, int days = 1) =>
            Analyzer().Analyze<BatterySessionAnalysis>(Day, Day.AddDays(days), samples).Single().Data;

        private static LidStateAnalysis Lid(IEnumerable<object> samples) =>
            Analyzer().Analyze<LidStateAnalysis>(Day, Day.AddDays(1), samples).Single().Data;

        [Fact]
        public void BatterySessionsOfAWorkday()
        {
            var samples = Workday(At(8), At(17));
            // AC power until 12:00, battery from 12:00 to 14:00, then AC again until the workday
            // ends at 17:00.
            samples.AddRange(new[] { Power(At(8), PowerStatus.AcPower), PowerChange(At(12), PowerStatus.BatteryPower), PowerChange(At(14), PowerStatus.AcPower) });

            var analysis = Battery(samples);

            // 8:00 to 17:00 gives 9 hours, split into 4 + 3 = 7 on AC and 2 on battery. The single
            // 2-hour battery session falls in the 2-to-3-hour bucket, and the switch back at 14:00
            // is the one AC insertion.
            Assert.Equal(9f, analysis.HoursOn);
            Assert.Equal(7f, analysis.HoursOnAc);
            Assert.Equal(2f, analysis.HoursOnBattery);
            Assert.Equal(1, analysis.NumberOfAcInsertion);
            Assert.Equal(1, analysis.NumberOfBatterySession);
            Assert.Equal(1, analysis.BatterySession2HrsTo3Hrs);
        }

        [Fact]
        public void BatteryRules()
        {
            // A gap in the Running samples ends the session 15 minutes after the last one.
            var samples = new List<object> { Power(At(8), PowerStatus.BatteryPower), Power(At(11), PowerStatus.BatteryPower) };
            // Nine samples from 8:00 to 10:00; the last one's quarter ends the first session at
            // 10:15, making it 2.25 hours.
            for (var time = At(8); time <= At(10); time += Quarter)
                samples.Add(Running(time, Quarter));
            // The second run, from 11:00 to 12:00, ends at 12:15, making it 1.25 hours; together
            // with the first that gives 3.5 hours.
            for (var time = At(11); time <= At(12); time += Quarter)
                samples.Add(Running(time, Quarter));
            var gap = Battery(samples);
            Assert.Equal(2, gap.NumberOfBatterySession);
            Assert.Equal(3.5f, gap.HoursOnBattery);

            // Without power samples only HoursOn is set.
            var noPower = Battery(Workday(At(8), At(17)));
            // Record equality, so every other member must still be zero.
            Assert.Equal(new BatterySessionAnalysis { HoursOn = 9f }, noPower);

            // Lengths are floored to whole minutes and bucketed.
            var lengths = Battery(new[]
            {
                Power(At(0), PowerStatus.BatteryPower), Running(At(0), TimeSpan.FromMinutes(29.9)),
                Power(At(2), PowerStatus.BatteryPower), Running(At(2), TimeSpan.FromMinutes(719)),
                Power(At(28), PowerStatus.BatteryPower), Running(At(28), TimeSpan.FromMinutes(720)),
            }, days: 2);
            // 29.9 minutes floors to 29 and lands in 0 to 30. 719 minutes (11 h 59) lands in 8 to
            // 12 hours. Exactly 720 minutes lands in 12 hours and above. That last session runs
            // from hour 28 to hour 40, which is why the window is two days.
            Assert.Equal(1, lengths.BatterySession0To30Mins);
            Assert.Equal(1, lengths.BatterySession8HrsTo12Hrs);
            Assert.Equal(1, lengths.BatterySessionGreaterThanOrEqualTo12Hrs);
        }

        [Fact]
        public void BatteryWithoutServiceStatusThrows()
        {
            // A power sample alone, with no service status, is not enough for this analysis.
            Assert.Throws<InsufficientAnalyticsDependenciesException>(() => Battery(new[] { Power(At(8), PowerStatus.AcPower) }));
        }

        [Fact]
        public void LidOfAWorkday()
        {
            var samples = Workday(At(8), At(17));
            samples.AddRange(new object[]
            {
                Sample(At(8), new LidState { State = LidState.Types.StateType.Open }),
                Sample(At(12), new LidStateChangeEvent { Timestamp = At(12).ToTimestamp(), StateChange = LidStateChangeEvent.Types.ChangeType.Close }),
                Sample(At(13), new LidStateChangeEvent { Timestamp = At(13).ToTimestamp(), StateChange = LidStateChangeEvent.Types.ChangeType.Open }),
            });

            var analysis = Lid(samples);

            // Open from 8:00 to 12:00 and from 13:00 to 17:00 is 8 hours. Closed from 12:00 to
            // 13:00 is 1 hour. Each of the two change events counts as one transition.
            Assert.Equal(8f, analysis.LidHoursOpen);
            Assert.Equal(1f, analysis.LidHoursClosed);
            Assert.Equal(2, analysis.LidTransitions);
        }

        [Fact]
        public void LidWithoutLidSamplesThrows()
        {
            // Service samples without any lid sample make the lid analysis throw.
            Assert.Throws<InsufficientAnalyticsDependenciesException>(() => Lid(Workday(At(8), At(17))));
        }
    }
}
