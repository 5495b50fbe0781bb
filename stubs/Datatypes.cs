// Stand-in for the TechHub SDK, written from the plug-in's calls: the collected datatypes.
using System;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One collected sample: when it was collected, its data and its collection interval, or null.
    /// </summary>
    public record CollectionSample<T>(DateTimeOffset Timestamp, T Data, TimeSpan? Interval = null);
}

namespace Torritix.TechHub.Datatypes
{
    public record DatatypeMetadata(TimeSpan DefaultCollectionInterval);

    public class OsBootInfo
    {
        public Timestamp LastStartTime { get; set; }
    }

    public class OsRestartShutdownInfo
    {
        public Timestamp LastShutdownTime { get; set; }
    }

    public class ServiceStatus
    {
        public Timestamp Timestamp { get; set; }
        public Types.StatusType Status { get; set; }
        public DatatypeMetadata Metadata { get; } = new(TimeSpan.FromMinutes(15));

        public static class Types
        {
            public enum StatusType { Unknown, Started, Running, Paused }
        }
    }

    public enum PowerStatus { Unknown, AcPower, BatteryPower }

    public class PowerSource
    {
        public PowerStatus State { get; set; }
    }

    public class PowerSourceChangeEvent
    {
        public Timestamp Timestamp { get; set; }
        public PowerStatus StateChange { get; set; }
    }

    public class LidState
    {
        public Types.StateType State { get; set; }

        public static class Types
        {
            public enum StateType { Unknown, Open, Close }
        }
    }

    public class LidStateChangeEvent
    {
        public Timestamp Timestamp { get; set; }
        public Types.ChangeType StateChange { get; set; }

        public static class Types
        {
            public enum ChangeType { Unknown, Open, Close }
        }
    }

    public enum SuspendResumeEventType
    {
        Unknown,
        SuspendResumeEventPowersuspend,
        SuspendResumeEventPowerhibernate,
        SuspendResumeEventPowerresume,
        SuspendResumeEventPowerstandby,
    }

    public class SuspendResumeEvent
    {
        public Timestamp Timestamp { get; set; }
        public SuspendResumeEventType Type { get; set; }
    }
}
