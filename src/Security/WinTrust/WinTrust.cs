using System;
using System.Runtime.InteropServices;

namespace Lorbenia.Beldebex.DUpdater.Security.WinTrust
{
    /// <summary>
    /// Checks the Authenticode signature embedded in a file through WinVerifyTrust in wintrust.dll.
    /// </summary>
    internal static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr FileHandle = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SIPClientData = IntPtr.Zero;
            public WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            public WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
            public WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            public IntPtr FileInfoPtr;
            public WinTrustDataStateAction StateAction = WinTrustDataStateAction.Verify;
            public IntPtr StateData = IntPtr.Zero;
            public IntPtr URLReference = IntPtr.Zero;
            public WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            public WinTrustDataUIContext UIContext = WinTrustDataUIContext.Execute;
            public IntPtr SignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, [In, Out] WinTrustData data);

        /// <summary>
        /// True when the file carries an embedded signature that verifies and chains to a trusted
        /// root.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { FilePath = filePath };
            WinTrustData data = new WinTrustData();
            data.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(fileInfo));
            try
            {
                Marshal.StructureToPtr(fileInfo, data.FileInfoPtr, false);
                WinVerifyTrustResult result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, data);
                // Verify leaves state data open; Close releases it.
                data.StateAction = WinTrustDataStateAction.Close;
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, data);
                return result == WinVerifyTrustResult.Success;
            }
            finally
            {
                Marshal.DestroyStructure(data.FileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(data.FileInfoPtr);
            }
        }
    }

    /// <summary>
    /// Specifies the user interface used during the trust verification process.
    /// </summary>
    internal enum WinTrustDataUIChoice : uint
    {
        /// <summary>
        /// Values match the Win32 WINTRUST_DATA constants and are passed to native code, so they
        /// must not be renumbered.
        /// </summary>
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    /// <summary>
    /// Specifies the certificate revocation check that is performed on the entire certificate chain.
    /// </summary>
    internal enum WinTrustDataRevocationChecks : uint
    {
        /// <summary>
        /// WholeChain asks for revocation checks on every certificate in the chain.
        /// </summary>
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    /// <summary>
    /// Specifies the state of the hWVTStateData state data member of the WINTRUST_DATA structure.
    /// </summary>
    internal enum WinTrustDataStateAction : uint
    {
        /// <summary>
        /// Verify opens state data that must later be released with a Close call on the same
        /// structure.
        /// </summary>
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    /// <summary>
    /// Specifies the type of trust data structure passed by pWVTData.
    /// </summary>
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }

    /// <summary>
    /// Specify information about the trust verification to be performed.
    /// </summary>
    [Flags]
    internal enum WinTrustDataProvFlags : uint
    {
        UseIe4TrustFlag = 0x00000001,
        NoIe4ChainFlag = 0x00000002,
        NoPolicyUsageFlag = 0x00000004,
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RevocationCheckChainExcludeRoot = 0x00000080,
        SaferFlag = 0x00000100,
        HashOnlyFlag = 0x00000200,
        UseDefaultOsverCheck = 0x00000400,
        LifetimeSigningFlag = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000,
        DisableMD2andMD4 = 0x00002000
    }

    /// <summary>
    /// Specifies the user interface context for the trust verification.
    /// </summary>
    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1
    }

    /// <summary>
    /// Result codes of the trust verification.
    /// </summary>
    internal enum WinVerifyTrustResult : uint
    {
        /// <summary>
        /// Any nonzero result means the file failed verification; the values are HRESULTs, so the
        /// enum is unsigned to hold them, for example 0x800B0100.
        /// </summary>
        Success = 0,
        ProviderUnknown = 0x800B0001,
        ActionUnknown = 0x800B0002,
        SubjectFormUnknown = 0x800B0003,
        SubjectNotTrusted = 0x800B0004,
        FileNotSigned = 0x800B0100,
        SubjectExplicitlyDistrusted = 0x800B0111,
        SignatureOrFileCorrupt = 0x80096010,
        SubjectCertExpired = 0x800B0101,
        SubjectCertificateRevoked = 0x800B010C,
        UntrustedRoot = 0x800B0109
    }
}
