// The host's part: finds the plug-in, creates it with an agent, hands it one day of samples and
// prints its three analyses of that day.
using System.Reflection;
using Google.Protobuf.WellKnownTypes;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;

// Midnight UTC, the start of the one-day window from day to day.AddDays(1) that every analysis
// below uses.
var day = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
DateTimeOffset At(int hour, int minute = 0) => day.AddHours(hour).AddMinutes(minute);
// The interval stays null unless given, as for the point-in-time events in the list below.
CollectionSample<T> Sample<T>(DateTimeOffset time, T data, TimeSpan? interval = null) => new(time, data, interval);
ServiceStatus Service(DateTimeOffset time, ServiceStatus.Types.StatusType status) => new() { Timestamp = time.ToTimestamp(), Status = status };

// Different datatypes are mixed in one list of object. Analyze picks from this list by each
// sample's type, handing each field of the analysis's dependencies record only the samples of its
// own type.
var samples = new List<object>
{
    Sample(At(8), Service(At(8), ServiceStatus.Types.StatusType.Started)),
    Sample(At(17), Service(At(17), ServiceStatus.Types.StatusType.Paused)),
    Sample(At(8), new OsBootInfo { LastStartTime = At(7, 55).ToTimestamp() }),
    Sample(At(8), new PowerSource { State = PowerStatus.AcPower }),
    Sample(At(12), new PowerSourceChangeEvent { Timestamp = At(12).ToTimestamp(), StateChange = PowerStatus.BatteryPower }),
    Sample(At(14), new PowerSourceChangeEvent { Timestamp = At(14).ToTimestamp(), StateChange = PowerStatus.AcPower }),
    Sample(At(8), new LidState { State = LidState.Types.StateType.Open }),
    Sample(At(13), new LidStateChangeEvent { Timestamp = At(13).ToTimestamp(), StateChange = LidStateChangeEvent.Types.ChangeType.Close }),
    Sample(At(13, 30), new LidStateChangeEvent { Timestamp = At(13, 30).ToTimestamp(), StateChange = LidStateChangeEvent.Types.ChangeType.Open }),
    Sample(At(13), new SuspendResumeEvent { Timestamp = At(13).ToTimestamp(), Type = SuspendResumeEventType.SuspendResumeEventPowersuspend }),
    Sample(At(13, 30), new SuspendResumeEvent { Timestamp = At(13, 30).ToTimestamp(), Type = SuspendResumeEventType.SuspendResumeEventPowerresume }),
};
// Running samples from 8:00 to 16:45, each with a 15-minute interval, so the last one covers up to
// the Paused sample at 17:00.
for (var time = At(8); time < At(17); time = time.AddMinutes(15))
    samples.Add(Sample(time, Service(time, ServiceStatus.Types.StatusType.Running), TimeSpan.FromMinutes(15)));

IAgent agent = new Agent();
// Loads the plug-in assembly by name and scans all of its types, so the assembly must be
// resolvable from this program.
foreach (var type in Assembly.Load("PowerManagementAnalyzer").GetTypes())
{
    var plugin = type.GetCustomAttribute<DtpPluginAttribute>();
    if (plugin == null)
        continue;

    Console.WriteLine($"{plugin.Name} {plugin.Id}: {plugin.Description}");
    // Needs a constructor that takes the agent. The cast throws if the type does not derive from
    // BaseAnalyzer.
    var analyzer = (BaseAnalyzer)Activator.CreateInstance(type, agent)!;
    // Each call runs the one method marked [AnalysisMethod] that returns items of the requested
    // type; Single throws if there is none or more than one.
    Print(analyzer.Analyze<BatterySessionAnalysis>(day, day.AddDays(1), samples));
    Print(analyzer.Analyze<LidStateAnalysis>(day, day.AddDays(1), samples));
    Print(analyzer.Analyze<SuspendAndShutdownAnalysis>(day, day.AddDays(1), samples));
}

// Writes each item's Data with ToString, which for these record types lists their properties.
static void Print<T>(List<AnalysisDatatypeItem<T>> items)
{
    foreach (var item in items)
        Console.WriteLine(item.Data);
}

class Agent : IAgent
{
}
