/*
 * Plain enum numbered from 0 in declaration order, so DefaultCallback is 0, the default value, and
 * WebProtectionDetectionCallback is 5.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum CallbackType
    {
        DefaultCallback,
        SDKInitCallback,
        ScanStatusCallback,
        ScanDetectionCallback,
        RealtimeDetectionCallback,
        WebProtectionDetectionCallback
    }
}
