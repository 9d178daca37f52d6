/*
 * Checks that a file carries a valid Authenticode signature through WinVerifyTrust, then checks
 * that its signing certificate's simple name matches an expected publisher. VerifyPayloadFile
 * tries the fixed publisher first. Only for files the manifest flags as runtime files does it
 * retry each listed runtime publisher. Verify builds the native WinTrustFileInfo and WinTrustData
 * blocks in CoTaskMem, calls the API, reads the certificate and frees every allocated block in
 * finally. Every outcome, exceptions included, comes back as a MaintenanceStepResult instead of a
 * throw.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PRIBETIX.Maint;

internal sealed class AuthenticodeVerifier
{
    private const string PublisherName = "CYTENOR.COM, LLC";
    /// <summary>
    /// Action id handed to WinVerifyTrust, passed by pointer through the LPStruct marshalling on
    /// the import below.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, nint trustData);

    public MaintenanceStepResult VerifyPayloadFile(string path)
    {
        var primary = Verify(path, PublisherName);
        // The fallback publishers are tried only for manifest-listed runtime files whose primary
        // check failed.
        if (primary.Succeeded || !MaintenanceManifest.IsMicrosoftRuntimeFile(path))
        {
            return primary;
        }

        foreach (var publisher in MaintenanceManifest.MicrosoftRuntimePublishers)
        {
            var result = Verify(path, publisher);
            if (result.Succeeded)
            {
                return result;
            }
        }

        // When no fallback publisher matches, the primary failure is returned, so the message
        // reports the check against the fixed publisher.
        return primary;
    }

    public MaintenanceStepResult Verify(string path, string expectedPublisher)
    {
        if (!File.Exists(path))
        {
            return MaintenanceStepResult.VerificationFailure("Required signed file is missing: " + path);
        }

        // Zero marks a block not yet allocated, which lets finally free only what was allocated
        // before any exception.
        var wideFilePath = nint.Zero;
        var fileInfoPointer = nint.Zero;
        var dataPointer = nint.Zero;
        try
        {
            wideFilePath = Marshal.StringToCoTaskMemUni(path);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = wideFilePath
            };
            fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UIChoice = 2,          // WTD_UI_NONE
                RevocationChecks = 0,  // WTD_REVOKE_NONE
                UnionChoice = 1,       // WTD_CHOICE_FILE
                File = fileInfoPointer,
                StateAction = 0,       // WTD_STATEACTION_IGNORE
                ProviderFlags = 0x00001010
            };
            dataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPointer, false);

            // The path string and both blocks must stay allocated through this call, because
            // WinTrustData points at WinTrustFileInfo and that points at the path. Any nonzero
            // return counts as a trust failure and is reported as eight hex digits.
            var trust = WinVerifyTrust(0, GenericVerifyV2, dataPointer);
            if (trust != 0)
            {
                return MaintenanceStepResult.VerificationFailure($"Authenticode validation failed for {Path.GetFileName(path)} (0x{trust:X8}).");
            }

            // Reached only after WinVerifyTrust returned zero; the certificate's simple name is
            // then compared case-insensitively with expectedPublisher.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), expectedPublisher, StringComparison.OrdinalIgnoreCase)
                ? MaintenanceStepResult.Success("Authenticode publisher verified: " + Path.GetFileName(path))
                : MaintenanceStepResult.VerificationFailure("Unexpected Authenticode publisher for " + Path.GetFileName(path) + ".");
        }
        catch (Exception error)
        {
            return MaintenanceStepResult.VerificationFailure("Signature validation failed for " + Path.GetFileName(path) + ": " + MaintenanceResult.Bound(error.Message));
        }
        finally
        {
            if (dataPointer != nint.Zero) Marshal.FreeCoTaskMem(dataPointer);
            if (fileInfoPointer != nint.Zero) Marshal.FreeCoTaskMem(fileInfoPointer);
            if (wideFilePath != nint.Zero) Marshal.FreeCoTaskMem(wideFilePath);
        }
    }

    /// <summary>
    /// Fields are marshalled in declaration order into the native layout, so reordering or removing
    /// one shifts every later field the API reads.
    /// </summary>
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SIPClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint URLReference;
        public uint ProviderFlags;
        public uint UIContext;
        public nint SignatureSettings;
    }

    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }
}
