using System.Collections.Generic;
namespace Evritra.MetricCollectionSDK
{
	/// <summary>
	/// Represents an adobe Omniture eList entry used for full metric collection logging
	/// @see Evritra.MetricCollectionSDK.IMetricCollectionAgent.LogEvent
	/// </summary>
	public sealed class eListElement
	{
		/// <summary>
		/// Set to the list of string values to log for this eList
		/// </summary>
		public List<string> Values
		{
			set;
			get;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public eListElement()
		{
			Values = new List<string>();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values">Set of string values to log for this eList</param>
		public eListElement(List<string> values)
		{
			// The list is kept as passed, not copied, so later changes by the caller show up when
			// the event is logged; a null list makes LogEvent throw on this element.
			this.Values = values;
		}
	}
}
