using System;
using System.Collections.Generic;
using System.IO;
using Evritra.MetricCollectionSDK;
using Evritra.TVT.CustomerFeedback.Manager;

namespace MetricsExample
{
    /// <summary>
    /// Logs two events through the SDK the way a host application does, then shows the settings
    /// of its report suite and where the events were delivered.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string reportSuite = "examplesuite";
            var agent = new EvritraMetricCollectionCSharp("MetricsExample", "1.0.0", "20XX0001", "Brand", "SubBrand",
                                                           "Family", "US", "en", reportSuite, true);

            agent.LogEvent(1, new[] { new eVarElement(20, "pen-42"), new eVarElement(21, "LEVEL5") });
            agent.LogEvent(2, new[] { new eVarElement(20, "pen-42") },
                           new[] { new eListElement(new List<string> { "LEVEL4", "LEVEL5" }) });

            Console.WriteLine("Settings of report suite " + reportSuite + ":");
            foreach (KeyValuePair<string, string> setting in agent.GetSettings())
            {
                Console.WriteLine("  " + setting.Key + " = " + setting.Value);
            }

            agent.ResetSession();

            string outbox = Path.Combine(CustomerFeedbackManager.OutboxFolder, CustomerFeedbackManager.OutboxFileName);
            Console.WriteLine("Events delivered to " + outbox);
        }
    }
}
