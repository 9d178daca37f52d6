using System.Runtime.InteropServices;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// Exceptions thrown from this handler cannot cross back into native code and end the process.
    /// </summary>
    public delegate void ExceptionCallback([MarshalAs(UnmanagedType.LPWStr)] string message);

    /// <summary>
    /// Pack = 1 removes padding, so the fields sit back to back in declaration order and must match
    /// the native struct exactly. With CharSet.Unicode, SizeConst counts UTF-16 chars: 260 chars
    /// take 520 bytes and 520 chars take 1040. The total is 8880 bytes in a 64-bit process, or 8876
    /// in a 32-bit one where the callback pointer is 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WSDK_SETTING
    {
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public ExceptionCallback exception_callback;
        /// <summary>
        /// ByValTStr keeps at most SizeConst − 1 characters plus a terminator, so longer values are
        /// cut short.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string APIKEY;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string UpdateServerDomain;

        /// <summary>
        /// UnmanagedType.Bool is a 4-byte Win32 BOOL, unlike the one-byte bools returned by the
        /// engine functions.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVLowPriority;
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVHeuristicScan;
        [MarshalAs(UnmanagedType.U4)]
        public uint AVMaxFileSize;
        [MarshalAs(UnmanagedType.Bool)]
        public bool AVRealtimeHeuristicScan;
        [MarshalAs(UnmanagedType.U4)]
        public uint AVRealtimeMaxFileSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudHashDomain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudHashEndpoint;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudUploadDomain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string CloudUploadEndpoint;
        [MarshalAs(UnmanagedType.U4)]
        public uint CloudMaxFileSize;
        [MarshalAs(UnmanagedType.U4)]
        public uint CloudMaxHashPerRequest;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyHost;
        [MarshalAs(UnmanagedType.U4)]
        public uint ProxyPort;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyUsername;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProxyPassword;

        public override string ToString()
        {
            return $"\r\n" +
                $"  ExceptionCallback: {exception_callback}\r\n" +
                $"  APIKEY: {APIKEY}\r\n" +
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
                $"  ProxyUsername: {ProxyUsername}\r\n" +
                $"  ProxyPassword: {ProxyPassword}";
        }
    }

    public enum SCAN_TYPE
    {
        SCAN_SYSTEM,
        SCAN_PATH
    }

    /// <summary>
    /// The members take the values 0–6 in declaration order. Reordering or inserting members shifts
    /// every code.
    /// </summary>
    public enum SCAN_UPDATE_STATUS
    {
        STATUS_NONE,
        STATUS_STARTED,
        STATUS_ENUMERATING,
        STATUS_PERFORMING,
        STATUS_FINISHED,
        STATUS_CANCELLED,
        STATUS_FAILED
    }

    /// <summary>
    /// The values 0, 1 and 2 come from declaration order and are compared against the codes
    /// returned by wsdk_clean. Do not reorder.
    /// </summary>
    public enum CLEAN_RESULT
    {
        CLEAN_FAILED,
        CLEAN_SUCCESS,
        CLEAN_REBOOT_REQUIRED
    }

    /// <summary>
    /// Four 1040-byte strings plus two 4-byte uints make each item 4168 bytes. Size begins at
    /// offset 1040 with no alignment padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct QUARANTINE_ITEM
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string QuarantinePath;
        public uint Size;
        public uint Time;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string MD5;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Path;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Detection;
    }

    /// <summary>
    /// Each item is one 520-char path, 1040 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WHITELIST_BLACKLIST_ITEM
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Path;
    }
}
