/*
 * Carries the user's report form input and the fatal error being reported; ErrorReporter reads the
 * Include flags to choose attachments and reads the text fields to build the submitted form.
 */
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services
{
    public class ErrorReportFormData
    {
        #region Props

        public FatalErrorArgs FatalErrorArgs { get; set; }

        public string ComputerName  { get; set; }

        public string Email { get; set; }

        public string UserMessage { get; set; }

        public string OS { get; set; }

        public string ProductName { get; set; }

        public string Version { get; set; }

        public string SDKVersion { get; set; }

        /// <summary>
        /// All Include flags default to true, so every attachment category is collected unless the
        /// caller clears it.
        /// </summary>
        public bool IncludeUILogs { get; set; } = true;

        public bool IncludeSDKLogs { get; set; } = true;
        
        public bool IncludeClientInfo { get; set; } = true;
        
        public bool IncludeScanReports { get; set; } = true;
        
        public bool IncludeRegistryFiles { get; set; } = true;

        public bool IncludeSetupLogs { get; set; } = true;
        #endregion
    }
}
