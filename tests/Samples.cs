using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Plugins;

namespace Tests
{
    /// <summary>
    /// Builds the plug-in as the host does, and samples of one day.
    /// </summary>
    public static class Samples
    {
        private class Agent : IAgent
        {
        }

        public static readonly DateTimeOffset Day = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

        public static PowerManagementAnalyzer Analyzer() => new(new Agent());

        public static DateTimeOffset At(int hour, int minute = 0) => Day.AddHours(hour).AddMinutes(minute);

        public static CollectionSample<T> Sample<T>(DateTimeOffset time, T data, TimeSpan? interval = null) => new(time, data, interval);
    }
}
