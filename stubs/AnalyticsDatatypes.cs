// Stand-in for the TechHub SDK, written from the plug-in's calls: the analyses' datatypes.
using System;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.AnalyticsDatatypes
{
    public record AnalysisDatatypeItem<T>(T Data, ItemId Id, DateTimeOffset Timestamp);

    public record BatterySessionAnalysis
    {
        public float HoursOn { get; init; }
        public float HoursOnAc { get; init; }
        public float HoursOnBattery { get; init; }
        public int NumberOfAcInsertion { get; init; }
        public int NumberOfBatterySession { get; init; }
        public int BatterySession0To30Mins { get; init; }
        public int BatterySession31MinsTo1Hr { get; init; }
        public int BatterySession1HrTo2Hrs { get; init; }
        public int BatterySession2HrsTo3Hrs { get; init; }
        public int BatterySession3HrsTo4Hrs { get; init; }
        public int BatterySession4HrsTo6Hrs { get; init; }
        public int BatterySession6HrsTo8Hrs { get; init; }
        public int BatterySession8HrsTo12Hrs { get; init; }
        public int BatterySessionGreaterThanOrEqualTo12Hrs { get; init; }
    }

    public record LidStateAnalysis
    {
        public int LidTransitions { get; init; }
        public float LidHoursOpen { get; init; }
        public float LidHoursClosed { get; init; }
    }

    public record SuspendAndShutdownAnalysis
    {
        public Duration TotalSuspendTime { get; init; }
        public uint SuspendRequestsCounter { get; init; }
        public uint ShutdownRequestsCounter { get; init; }
        public uint SuspendEventBin0To30Mins { get; init; }
        public uint SuspendEventBin30To60Mins { get; init; }
        public uint SuspendEventBin60To120Mins { get; init; }
        public uint SuspendEventBin120To240Mins { get; init; }
        public uint SuspendEventBin240To480Mins { get; init; }
        public uint SuspendEventBin480To960Mins { get; init; }
        public uint SuspendEventBinGreaterThanOrEqualTo960Mins { get; init; }
    }
}
