/*
 * Runs only on Windows. The path and a file-info struct are copied into unmanaged memory and
 * referenced from the trust-data struct handed to WinVerifyTrust. Only when that call returns zero
 * is the signer certificate read from the file for the name match. Each rejection is logged and
 * returns false, and both unmanaged blocks are released in the finally. The two private structs
 * mirror the native layouts field for field, so their field order must stay as it is.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

#pragma warning disable SYSLIB0057 // X509CertificateLoader cannot read the signer of an Authenticode-signed file.

namespace Cylania.Translator.Platform.Windows.Updates;

/// <summary>
/// Checks a file's Authenticode signature with WinVerifyTrust and compares the signer's subject
/// (full distinguished name or common name) with the expected publisher.
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    internal static bool IsSignatureValid(string filePath, string expectedSubject, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogError("Authenticode verification is only available on Windows.");
            return false;
        }

        var pathPtr = Marshal.StringToHGlobalUni(filePath);
        // hFile stays zero, so WinVerifyTrust opens the file itself from the path pointer.
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = pathPtr };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            // dwStateAction stays zero, so no verification state is kept and no second closing
            // call is needed.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,     // WTD_UI_NONE
                fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,  // WTD_CHOICE_FILE
                dwProvFlags = 0x80, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                pFile = fileInfoPtr,
            };
            // Copied to a local because a static readonly field cannot be passed by ref.
            var action = GenericVerifyV2;
            var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Any nonzero status is a rejection, for example an unsigned file or a revoked
            // certificate in the chain.
            if (status != 0)
            {
                logger.LogError("WinVerifyTrust rejected '{Path}' (0x{Status:X8}).", filePath, status);
                return false;
            }

            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // For a subject of "CN=Publisher, O=Publisher, C=GB", both that full string and
            // "Publisher" match, in any letter case.
            var matches = string.Equals(signer.Subject, expectedSubject, StringComparison.OrdinalIgnoreCase)
                || string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), expectedSubject, StringComparison.OrdinalIgnoreCase);
            if (!matches)
                logger.LogError("'{Path}' is signed by '{Subject}', not by '{Expected}'.", filePath, signer.Subject, expectedSubject);
            return matches;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
