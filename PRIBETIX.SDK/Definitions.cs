using System.Runtime.InteropServices;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// Settings for the underlying PRIBETIXKit. This does not include any values that we predetermine to ensure
    /// developers always use the latest version available.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WSDK_SETTING
    {
        /// <summary>
        /// The callback handler triggered when WAVSDK has any serious exceptions.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public ExceptionCallback exception_callback;

        /// <summary>
        /// The API key for periodic virus definition updates.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string APIKEY;

        /// <summary>
        /// Domain for definition and SDK updates. Must have protocol prefix and suffix if applicable.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string UpdateServerDomain;

        /// <summary>
        /// Whether or not the engine should attempt to do AV scans at a lower priority.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVLowPriority;

        /// <summary>
        /// Whether or not the engine should enable heuristic scans. 
        /// This will cause less performance for every scan, which is why the realtime SDK has it off by default,
        /// but it can help detect unknown, novel malware.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVHeuristicScan;

        /// <summary>
        /// The maximum filesize for files to be scanned. Any file that exceeds will be skipped during a full scan.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint AVMaxFileSize;

        /// <summary>
        /// Whether or not the engine should enable heuristic scans for realtime scans. 
        /// This will cause less performance for every realtime scan, which is why the realtime SDK has it off by default,
        /// but it can help detect unknown, novel malware.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVRealtimeHeuristicScan;

        /// <summary>
        /// The maximum filesize for files to be scanned in realtime scans.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint AVRealtimeMaxFileSize;

        /// <summary>
        /// Domain to be used for cloud scanning hash lookups. Must have HTTPS prefix and suffix if applicable.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudHashDomain;

        /// <summary>
        /// Endpoint to be used for cloud scanning hash lookups.
        /// Used only for looking up the SHA-1, SHA-256, and MD-5 hashes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudHashEndpoint;

        /// <summary>
        /// Domain to be used for uploading files to Cloud AV. Must have HTTPS prefix and suffix if applicable.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudUploadDomain;

        /// <summary>
        /// Endpoint to be used for uploading files to Cloud AV.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudUploadEndpoint;

        /// <summary>
        /// The maximum size that Cloud AV scans can go up to. Going higher is not recommended because it can slow down cloud scans exponentially.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint CloudMaxFileSize;

        /// <summary>
        /// The number of hashes to compare against per request for Cloud AV. Going higher will timeout cloud scans.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint CloudMaxHashPerRequest;

        /// <summary>
        /// Proxy host for updating definitions.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyHost;

        /// <summary>
        /// Proxy port for updating definitions.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint ProxyPort;

        /// <summary>
        /// Proxy username for updating definitions.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyUsername;

        /// <summary>
        /// Proxy password for updating definitions.
        /// Allows a basic proxy authorization scheme.
        /// </summary>
        /// <remarks>
        /// Authentication for other methods is not supported at this time. For example, additional custom headers, other authentication schemes, etc.
        /// </remarks>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyPassword;

        /// <summary>
        /// Converts this to an easy to understand string.
        /// </summary>
        public override string ToString()
        {
            // The output lists every field; APIKEY, ProxyUsername and ProxyPassword are masked, so
            // logging this string writes none of those values. Each field goes on its own
            // line, and a leading CRLF starts the first one on a fresh line. A null string field
            // prints as an empty value and does not throw. The callback prints only its delegate
            // type name, not a target or address. Field names here are typed by hand. A rename or
            // a new field in the struct will not show up in this output until the list is edited
            // to match.
            return $"\r\n" +
                $"  ExceptionCallback: {exception_callback}\r\n" +
                $"  APIKEY: {Mask(APIKEY)}\r\n" +
                $"  UpdateServerDomain: {UpdateServerDomain}\r\n" +
                $"  AVLowPriority: {AVLowPriority}\r\n" +
                $"  AVHeuristicScan: {AVHeuristicScan}\r\n" +
                $"  AVMaxFileSize: {AVMaxFileSize}\r\n" +
                $"  AVRealtimeHeuristicScan: {AVRealtimeHeuristicScan}\r\n" +
                $"  AVRealtimeMaxFileSize: {AVRealtimeMaxFileSize}\r\n" +
                $"  CloudHashDomain: {CloudHashDomain}\r\n" +
                $"  CloudHashEndpoint: {CloudHashEndpoint}\r\n" +
                $"  CloudUploadDomain: {CloudUploadDomain}\r\n" +
                $"  CloudUploadEndpoint: {CloudUploadEndpoint}\r\n" +
                $"  CloudMaxFileSize: {CloudMaxFileSize}\r\n" +
                $"  CloudMaxHashPerRequest: {CloudMaxHashPerRequest}\r\n" +
                $"  ProxyHost: {ProxyHost}\r\n" +
                $"  ProxyPort: {ProxyPort}\r\n" +
                $"  ProxyUsername: {Mask(ProxyUsername)}\r\n" +
                $"  ProxyPassword: {Mask(ProxyPassword)}";

            static string Mask(string value) => string.IsNullOrEmpty(value) ? value : "********";
        }
    };

    /// <summary>
    /// Result of repair attempt
    /// </summary>
    public enum CLEAN_RESULT
    {
        /// <summary>
        /// Cleaning failed.
        /// </summary>
        CLEAN_FAILED,

        /// <summary>
        /// Cleaning succeeded.
        /// </summary>
        CLEAN_SUCCESS,

        /// <summary>
        /// Cleaning requires a reboot
        /// </summary>
        CLEAN_REBOOT_REQUIRED,
    };

    /// <summary>
    /// The callback handler triggered when WAVSDK has serious errors.
    /// </summary>
    /// <param name="message">Additional information if needed. Message payload is in English but may not always be present.</param>
    public delegate void ExceptionCallback([MarshalAs(UnmanagedType.LPWStr)] string message);

    /// <summary>
    /// A detection item inside quarantine. Path is the quarantined path, MD5 is for API-based unquarantines.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct QUARANTINE_ITEM
    {
        /// <summary>
        /// Quarantine Path to use when requesting to the quarantine.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string QuarantinePath;

        /// <summary>
        /// Size of the file
        /// </summary>
        public uint Size;

        /// <summary>
        /// Epoch time of quarantine
        /// </summary>
        public uint Time;

        /// <summary>
        /// MD5 hash of the file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string MD5;

        /// <summary>
        /// The real path of the file before it was quarantined.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Path;

        /// <summary>
        /// The real detection name of the file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Detection;
    };

    /// <summary>
    /// Scan Type
    /// </summary>
    public enum SCAN_TYPE
    {
        /// <summary>
        /// System scan. Path can be used for real-time protection.
        /// </summary>
        SCAN_SYSTEM = 0,

        /// <summary>
        /// Path scan. Only scan the path provided.
        /// </summary>
        SCAN_PATH = 1
    };

    /// <summary>
    /// Update status
    /// </summary>
    public enum SCAN_UPDATE_STATUS
    {
        /// <summary>
        /// No status. This was not requested or it did not initialize.
        /// </summary>
        STATUS_NONE = 0,

        /// <summary>
        /// Started a scan successfully.
        /// </summary>
        STATUS_STARTED = 1,

        /// <summary>
        /// Enumerating files
        /// </summary>
        STATUS_ENUMERATING = 2,

        /// <summary>
        /// Performing scans
        /// </summary>
        STATUS_PERFORMING = 3,

        /// <summary>
        /// Scan finished.
        /// </summary>
        STATUS_FINISHED = 4,

        /// <summary>
        /// Scan was cancelled.
        /// </summary>
        STATUS_CANCELLED = 5,

        /// <summary>
        /// Scan failed.
        /// </summary>
        STATUS_FAILED = 6
    };

    /// <summary>
    /// A detection item inside the blacklist or whitelist.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WHITELIST_BLACKLIST_ITEM
    {
        /// <summary>
        /// Path of the list.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Path;
    };
}
