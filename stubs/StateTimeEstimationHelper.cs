// Stand-in for the TechHub SDK, written from the plug-in's calls: the state time estimation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// Splits the time that a device was on into sessions of a tracked state: on, off, or
    /// unknown (skip).
    /// </summary>
    public static class StateTimeEstimationHelper
    {
        /// <summary>
        /// Declared in the order in which events of one instant are taken.
        /// </summary>
        public enum Event
        {
            DeviceOn,
            DcsOn,
            StateOn,
            StateOff,
            StateChangeOn,
            StateChangeOff,
            DeviceOff,
        }

        public record Session(DateTimeOffset Start, TimeSpan EstimatedLength);

        public class StateContext
        {
            private readonly string _name;

            public StateContext(string name)
            {
                _name = name;
            }

            public List<Session> Sessions { get; } = new();
            public int TransitionCount { get; set; }

            public override string ToString() => _name;
        }

        /// <summary>
        /// Every event but DeviceOff keeps the device on until its time plus its interval
        /// (estimatedInterval where it has none); the state is unknown whenever the device comes on.
        /// </summary>
        public static (StateContext On, StateContext Off, StateContext Skip) Estimate(
            DateTimeOffset fromTime, DateTimeOffset toTime,
            IEnumerable<(DateTimeOffset, Event, TimeSpan?)> timeline,
            TimeSpan estimatedInterval, Action<string> log)
        {
            var on = new StateContext("on");
            var off = new StateContext("off");
            var skip = new StateContext("skip");
            var current = skip;
            var deviceOn = false;
            DateTimeOffset start = default, onUntil = default;

            foreach (var (time, ev, interval) in timeline.OrderBy(e => e.Item1).ThenBy(e => e.Item2))
            {
                // Nothing kept the device on until now: it went off when the last event ran out.
                if (deviceOn && time > onUntil)
                    PowerOff(onUntil);

                if (ev == Event.DeviceOff)
                {
                    if (deviceOn)
                        PowerOff(time);
                    continue;
                }

                if (!deviceOn)
                {
                    deviceOn = true;
                    start = onUntil = time;
                }

                var until = time + (interval ?? estimatedInterval);
                if (until > onUntil)
                    onUntil = until;

                var next = ev switch
                {
                    Event.StateOn or Event.StateChangeOn => on,
                    Event.StateOff or Event.StateChangeOff => off,
                    _ => current,
                };
                if (next != current)
                {
                    // A change event tells that the state was the other one before, even if unknown.
                    if (current != skip || ev is Event.StateChangeOn or Event.StateChangeOff)
                        next.TransitionCount++;
                    EndSession(time);
                    current = next;
                }
            }

            if (deviceOn)
                PowerOff(onUntil < toTime ? onUntil : toTime);

            return (on, off, skip);

            void EndSession(DateTimeOffset end)
            {
                if (end > start)
                {
                    current.Sessions.Add(new Session(start, end - start));
                    log($"{current} session from {start}, length {end - start}");
                }
                start = end;
            }

            void PowerOff(DateTimeOffset end)
            {
                EndSession(end);
                deviceOn = false;
                current = skip;
            }
        }
    }
}
