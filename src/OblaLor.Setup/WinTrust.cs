/*
 * Reads a file's Authenticode signature through WinVerifyTrust, and its signer's certificate from
 * the file, for RemoteSetup's Verifier.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

/// <summary>
/// Checks a file's Authenticode signature with WinVerifyTrust and reads the signer's certificate
/// separately, combining both into a SignatureResult. Read copies a WINTRUST_FILE_INFO into
/// unmanaged memory, points a WINTRUST_DATA at it and runs the generic verify action, and
/// SignatureCodes turns the returned code into a classification and a description. Signer reads the
/// certificate from the file whatever the verification returned.
/// </summary>
internal sealed class WinTrust : ISignatureReader
{
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the action that verifies an Authenticode signature under
    /// the default policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public SignatureResult Read(string path)
    {
        // Size fills cbStruct; with Handle and KnownSubject left zero, WinVerifyTrust opens the
        // file by Path itself.
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            // UiChoice 2 is WTD_UI_NONE, and Union 1 is WTD_CHOICE_FILE, which makes File the
            // WINTRUST_FILE_INFO pointer; RevocationChecks and StateAction stay 0, so there is no
            // revocation check and no state to close afterwards.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, Union = 1, File = filePointer };
            var action = GenericVerifyV2;
            var code = unchecked((uint)WinVerifyTrust(IntPtr.Zero, ref action, ref data));
            return new SignatureResult(SignatureCodes.Classify(code), Signer(path), SignatureCodes.Describe(code));
        }
        finally
        {
            // Freed only after WinVerifyTrust has returned, because it reads the file info through
            // this pointer.
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>The signer's certificate, or null for a file that carries none.</summary>
    private static byte[]? Signer(string path)
    {
        try
        {
            return X509Certificate.CreateFromSignedFile(path).GetRawCertData();
        }
        catch (CryptographicException)
        {
            // CreateFromSignedFile throws CryptographicException when the file has no embedded
            // signature.
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    /// <summary>WINTRUST_DATA, with no UI and no revocation check.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int Union;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
