/*
 * Defines how a file's signature is read and classified, keeping a file with no signature apart
 * from one whose signature fails or leads to an untrusted root.
 */
namespace OblaLor.Setup.Core;

/// <summary>Reads the signature of one file.</summary>
public interface ISignatureReader
{
    SignatureResult Read(string path);
}

/// <summary>How much there is to say about a file's signature.</summary>
public enum SignatureStatus
{
    /// <summary>Signed, and the signature verifies against the file on this machine.</summary>
    Valid,

    /// <summary>
    /// Signed, but whoever signed it is not who this machine trusts — a certificate with no
    /// path to a root trusted here.
    /// </summary>
    UntrustedRoot,

    /// <summary>
    /// No signature to find, rather than one that did not check out.
    /// </summary>
    Unsigned,

    /// <summary>Some signature, but it does not match what is there now.</summary>
    Invalid
}
