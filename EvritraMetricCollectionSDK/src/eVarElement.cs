/*
 * Pairs an eVar number with its text value. The two-argument constructor rejects a null value,
 * while the default constructor gives 0 and an empty string.
 */
namespace Evritra.MetricCollectionSDK
{
	using System;

	public sealed class eVarElement
	{
		public int Number { get; set; }
		public string Value { get; set; }

		public eVarElement()
		{
			Number = 0;
			Value = string.Empty;
		}

		public eVarElement(int num, string value)
		{
			if (null == value)
			{
				throw new ArgumentNullException("value");
			}
			Number = num;
			Value = value;
		}
	}	
}
