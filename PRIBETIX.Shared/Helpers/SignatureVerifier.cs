/*
 * Checks a file with WinVerifyTrust through P/Invoke, building the unmanaged file-info and
 * trust-data structures by hand and freeing their memory after the call. Verify is true only when
 * the call returns zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PRIBETIX.Shared.Helpers {
    /// <summary>
    /// Checks a file's Authenticode signature with WinVerifyTrust.
    /// </summary>
    public static class SignatureVerifier {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData trustData);

        /// <summary>
        /// False for a missing or unsigned file, or where the check cannot run; never throws.
        /// </summary>
        public static bool Verify(string path) {
            // A missing file returns false before any native memory is allocated.
            if (!File.Exists(path)) return false;
            var filePath = nint.Zero;
            var fileInfo = nint.Zero;
            try {
                // Both pointers start at zero inside the try, so finally frees only the buffers
                // that were actually allocated.
                filePath = Marshal.StringToCoTaskMemUni(path);
                fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath }, fileInfo, false);
                var data = new WinTrustData {
                    StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                    UIChoice = 2,       // WTD_UI_NONE
                    UnionChoice = 1,    // WTD_CHOICE_FILE
                    File = fileInfo,
                    ProviderFlags = 0x00001010
                };
                // No window handle is passed, and any non-zero result, as well as any exception,
                // gives false.
                return WinVerifyTrust(0, GenericVerifyV2, ref data) == 0;
            } catch (Exception) {
                return false;
            } finally {
                if (fileInfo != nint.Zero) Marshal.FreeCoTaskMem(fileInfo);
                if (filePath != nint.Zero) Marshal.FreeCoTaskMem(filePath);
            }
        }

        /// <summary>
        /// The fields are marshalled in declaration order, so their order and sizes must keep the
        /// native trust-data layout that StructSize reports.
        /// </summary>
        private struct WinTrustData {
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

        /// <summary>
        /// FileHandle and KnownSubject stay zero, so the file is named only by its path.
        /// </summary>
        private struct WinTrustFileInfo {
            public uint StructSize;
            public nint FilePath;
            public nint FileHandle;
            public nint KnownSubject;
        }
    }
}
