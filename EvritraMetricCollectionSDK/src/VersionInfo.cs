namespace Evritra.MetricCollectionSDK
{
    /// <summary>
    /// Exposes the SDK version as a public static string field.
    /// </summary>
    sealed class VersionInfo
    {
		public static string Sdk = "1.1.011.000";
    }// VersionInfo
}// Evritra.MetricCollectionSDK
