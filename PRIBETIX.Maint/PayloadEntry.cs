namespace PRIBETIX.Maint;

/// <summary>
/// Describes a closed-manifest payload entry for the embedded maintenance worker.
/// </summary>
public sealed record PayloadEntry(
    string RelativePath,
    string Hash,
    string FileVersion,
    string ProductVersion,
    bool IsPortableExecutable,
    ushort Machine,
    bool RequirePublisherSignature);
