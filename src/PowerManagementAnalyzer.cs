/*
 * Supplies the plugin's identity values for its registration attribute, the log id handed to the
 * base analyzer, and the error messages the partial analysis methods log when their work throws.
 */
using Torritix.TechHub.Datatypes;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;

namespace Torritix.TechHub.Plugins
{
    [DtpPlugin(Id, Name, Description)]
    public partial class PowerManagementAnalyzer : BaseAnalyzerPlugin
    {
        private const string BatterySessionAnalysisErrorMsg = "Error during battery sessions analysis";
        private const string LidStateAnalysisErrorMsg = "Error during lid analysis";
        private const string Id = "{c521ac28-c9a2-4c63-aeb2-06e417bcd3d6}";
        private const string Name = "Power Management Analyzer Plugin";
        /// <summary>
        /// Passed to BaseAnalyzerPlugin by the constructor, which does nothing else.
        /// </summary>
        private const string LogId = "PowMAnlz";
        private const string Description = "Analyze the data related to Power Management";
        private const string SuspendAndShutdownAnalysisErrorMsg = "Error during modern standby/suspend(S3), and S5 analysis";

        public PowerManagementAnalyzer(IAgent agent) : base(LogId)
        {
        }
    }
}
