namespace PRIBETIX.Shared.Helpers {
    /// <summary>
    /// The values NetGetJoinInformation reports.
    /// </summary>
    public enum NetJoinStatus {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined,
        NetSetupWorkgroupName,
        NetSetupDomainName
    }
}
