// Stand-in for the TechHub SDK, written from the plug-in's calls: identifiers, logging,
// exceptions, the plug-in attribute and the agent.
using System;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public record ItemId(string Name);
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Trace(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each line, with its level and the log id, to standard error.
    /// </summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());
        public IDtpLog Error(string message) => Write("ERROR", message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} [{_logId}] {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class DebugExProperty
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class DateTimeOffsetExtensions
    {
        /// <summary>
        /// True when time lies between from and to, both ends included.
        /// </summary>
        public static bool Between(this DateTimeOffset time, DateTimeOffset from, DateTimeOffset to) => time >= from && time <= to;
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.TechHub.Exceptions
{
    public class InsufficientAnalyticsDependenciesException : Exception
    {
        public InsufficientAnalyticsDependenciesException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host's agent, handed to each plug-in that it creates.
    /// </summary>
    public interface IAgent
    {
    }
}
