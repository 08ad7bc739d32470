/*
 * Defines the agent contract for logging numbered events with eVar and optional list elements, and
 * for reading settings as a dictionary.
 */
namespace Evritra.MetricCollectionSDK
{
	using System.Collections.Generic;

    public interface IMetricCollectionAgent
    {
		bool LogEvent(int eventId, eVarElement[] eVars);
		bool LogEvent(int eventId, eVarElement[] eVars, eListElement[] eLists);
        Dictionary<string, string> GetSettings();
    }
}
