// Stand-in for the TechHub SDK, written from the plug-in's calls: the analyzer base classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseAnalyzer
    {
        /// <summary>
        /// Marks the record whose IEnumerable&lt;CollectionSample&lt;X&gt;&gt; fields an analysis takes.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public sealed class AnalysisDependenciesAttribute : Attribute
        {
        }

        /// <summary>
        /// Marks a method that the host's Analyze call runs for the item type that it returns.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        public sealed class AnalysisMethodAttribute : Attribute
        {
        }

        /// <summary>
        /// Runs the [AnalysisMethod] method that returns items of T over fromTime..toTime, handing
        /// each field of its dependencies record the samples of that field's type.
        /// </summary>
        public List<AnalysisDatatypeItem<T>> Analyze<T>(DateTimeOffset fromTime, DateTimeOffset toTime,
                                                        IEnumerable<object> samples, CancellationToken ct = default)
        {
            var method = GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.IsDefined(typeof(AnalysisMethodAttribute))
                             && m.ReturnType == typeof(List<AnalysisDatatypeItem<T>>));
            var dependenciesType = method.GetParameters()
                                         .Select(p => p.ParameterType)
                                         .Single(t => t.IsDefined(typeof(AnalysisDependenciesAttribute)));
            var constructor = dependenciesType.GetConstructors().Single();
            var fields = constructor.GetParameters().Select(p =>
            {
                var sampleType = p.ParameterType.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(sampleType));
                foreach (var sample in samples.Where(sampleType.IsInstanceOfType))
                    list.Add(sample);
                return (object)list;
            }).ToArray();

            var arguments = new object[] { new ItemId(typeof(T).Name), fromTime, toTime, constructor.Invoke(fields), ct };
            return (List<AnalysisDatatypeItem<T>>)method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }

    public abstract class BaseAnalyzerPlugin : BaseAnalyzer
    {
        protected readonly IDtpLog _log;

        protected BaseAnalyzerPlugin(string logId)
        {
            _log = new DtpLog(logId);
        }
    }
}
