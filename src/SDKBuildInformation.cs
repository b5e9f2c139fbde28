using UnityEngine;

namespace Belledex
{
    /// <summary>
    /// Contains build information and perhaps other version information in the future
    /// </summary>
    public class SDKBuildInformation
    {
        public string BuildConfiguration;
        public string BuildNumber;
        public string BuildDate;
        public string SDKVersion;

        /// <summary>
        /// Built once by BelledexSDK.BuildInformation from the native bridge values.
        /// </summary>
        internal SDKBuildInformation(string buildConfiguration, string buildNumber, string buildDate, string sdkVersion)
        {
            BuildConfiguration = buildConfiguration;
            BuildNumber = buildNumber;
            BuildDate = buildDate;
            SDKVersion = sdkVersion;
        }
    }        
}
