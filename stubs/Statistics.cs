// Stand-in for the TechHub SDK, written from the plug-in's calls: statistics over a set of values.
using System.Collections.Generic;
using System.Linq;

namespace Torritix.TechHub.Common.Utilities
{
    public class Statistics
    {
        public Statistics(IEnumerable<double> values)
        {
            Distribution = new Distribution(values.ToList());
        }

        public Distribution Distribution { get; }
    }

    public class Distribution
    {
        private readonly List<double> _values;

        public Distribution(List<double> values)
        {
            _values = values;
        }

        /// <summary>
        /// Counts the values from..to, each end included as its flag says.
        /// </summary>
        public int SumInRange(double from, double to, bool includeFrom, bool includeTo) =>
            _values.Count(v => (includeFrom ? v >= from : v > from) && (includeTo ? v <= to : v < to));

        /// <summary>
        /// Counts the values above value.
        /// </summary>
        public int SumOverRange(double value) => _values.Count(v => v > value);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class StatisticsExtensions
    {
        public static Statistics ComputeStatistics(this IEnumerable<double> values) => new(values);
    }
}
