/*
 * Gathers machine, locale and assembly-version details once, uses them to build a metrics agent,
 * and then sends battery events through it. The constructor runs ReadSystemInformation before it
 * creates the agent because the agent receives the field values at construction, and later changes
 * to the fields would not reach it. LogDailyBatteryStatus turns three string values into id-value
 * pairs under fixed variable ids and logs them as one event. MetricsConstants holds those numeric
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.MetricCollectionSDK;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PenBatteryNotifier
{
    public static class MetricsConstants
    {
        public static readonly int evtDailyBatteryLevelStatus = 1;

        public static readonly int varPenDeviceId = 20;
        public static readonly int varBatteryLevel = 21;
        public static readonly int varBatteryValue = 22;
    }

    public class MetricsHelper
    {
        private const string AssemblyName = "Fabrikam Active Pen Low Battery Notifier";

        private SystemInformation sysInfo;

        EvritraMetricCollectionCSharp metricCollectionAgent;

        // Parameters for LogEvents
        string systemMtm       = "";
        /// <summary>
        /// These start as empty strings, so a value not reached because an earlier getter threw
        /// stays "" when it is passed to the agent.
        /// </summary>
        string systemBrand     = "";
        string systemSubBrand  = "";
        string systemFamily    = "";
        string countryName     = "";
        string languageName    = "";
        string assemblyVersion = "";

        // debug
        bool bMetricLoggingInDebug = true;

        public MetricsHelper()
        {
            sysInfo = new SystemInformation();
            if (sysInfo == null)
            {
                ErrorLog.WriteError("Out of Memory in MetricsHelper()!");
            }

            // Its true/false result is not checked, so the agent is built even when some details
            // are empty.
            ReadSystemInformation();

            metricCollectionAgent = new EvritraMetricCollectionCSharp(
                            AssemblyName,
                            assemblyVersion,
                            systemMtm,
                            systemBrand,
                            systemSubBrand,
                            systemFamily,
                            countryName,
                            languageName,
                            "<metrics-app-id>",
                            bMetricLoggingInDebug);
            if (metricCollectionAgent == null)
            {
                ErrorLog.WriteError("Could not create metric agent object!. Returning");
            }
        }


        /// <summary>
        /// Returns false if any of the seven values is null or empty or if a getter throws; values
        /// read before the throw stay in the fields. With sysInfo null nothing is read and the
        /// result is true.
        /// </summary>
        private bool ReadSystemInformation()
        {
            bool bSuccess = true;

            try
            {
                if (sysInfo != null)
                {
                    systemMtm      = sysInfo.GetMachineMtmInformation();
                    systemBrand    = sysInfo.GetMachineBrandInformation();
                    systemSubBrand = sysInfo.GetMachineSubBrandInformation();
                    systemFamily   = sysInfo.GetMachineFamilyInformation();
                    countryName    = sysInfo.GetCountryName();
                    languageName   = sysInfo.GetLanguageName();
                    assemblyVersion = GetAssemblyVersion();

                    // Check if was we are able to read these values or not..
                    if (String.IsNullOrEmpty(systemMtm) || 
                        String.IsNullOrEmpty(systemBrand) ||
                        String.IsNullOrEmpty(systemSubBrand) ||
                        String.IsNullOrEmpty(systemFamily) ||
                        String.IsNullOrEmpty(countryName) ||
                        String.IsNullOrEmpty(languageName) ||
                        String.IsNullOrEmpty(assemblyVersion))
                    {
                        bSuccess = false;
                    }
                }
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in MetricsHelper : " + exception.StackTrace);
                bSuccess = false;
            }
            return bSuccess;
        }


        private string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Sends one event: each argument becomes an eVarElement paired with its variable id from
        /// MetricsConstants, in device, level, value order, and the array goes to LogEvent. The
        /// values are passed through as given.
        /// </summary>
        public void LogDailyBatteryStatus(string penDeviceId, string battLevel , string battValue)
        {
            List<eVarElement> eVars = new List<eVarElement>();

            eVars.Add(new eVarElement(
                        MetricsConstants.varPenDeviceId,
                        penDeviceId
                        ));
            eVars.Add(new eVarElement(
                        MetricsConstants.varBatteryLevel,
                        battLevel
                        ));
            eVars.Add(new eVarElement(
                        MetricsConstants.varBatteryValue,
                        battValue
                        ));

            metricCollectionAgent.LogEvent(MetricsConstants.evtDailyBatteryLevelStatus, eVars.ToArray());
        }
    }
}
