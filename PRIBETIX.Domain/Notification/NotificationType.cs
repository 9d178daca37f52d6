/*
 * Only None has an explicit value, -1, so the rest count from 0: NoInternet is 0 and
 * default(NotificationType), and WebProtection is 19; inserting a member shifts every later
 * number.
 */
namespace PRIBETIX.Domain.Notification
{
    public enum NotificationType
    {
        None = -1,
        NoInternet,
        ProxyAuthRequired,
        ConnectingToCloud,
        UpdateAvailable,
        UpdateFailed,
        UpdateSucceeded,
        AppRunning,
        LicenseRemaining,
        LicenseExpired,
        RealtimeOff,
        Detection,
        ScheduledScan,
        ScanCompleted,
        ProtectionStarted,
        TrialFinished,
        TrialRemaining,
        FeedbackSending,
        FeedbackSent,
        TrialLicense,
        WebProtection
    }
}
