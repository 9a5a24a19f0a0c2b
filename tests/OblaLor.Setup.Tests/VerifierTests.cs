/*
 * Builds X.509 certificates field by field with AsnWriter and passes them to Verifier through a
 * reader that returns a fixed status and signer. Verifier accepts a file only when the SHA-256 pin
 * of the signer's public key is in its list. Spki.Sha256 computes that pin, and SignatureCodes
 * maps trust codes to statuses and text.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace OblaLor.Setup.Tests;

public class VerifierTests
{
    sealed class Signatures(SignatureStatus status, byte[] signer) : ISignatureReader
    {
        /// <summary>
        /// Every result carries the same error text, and only the Invalid case shows it in its
        /// message.
        /// </summary>
        public SignatureResult Read(string path) => new(status, signer, "TRUST_E_BAD_DIGEST (changed after signing)");
    }

    /// A self-signed X.509 certificate for the key, written out field by field.
    static byte[] Certificate(RSA key, string name, int serial = 1, int days = 1)
    {
        void Algorithm(AsnWriter writer)
        {
            using (writer.PushSequence()) { writer.WriteObjectIdentifier("1.2.840.113549.1.1.11"); writer.WriteNull(); }
        }
        void Name(AsnWriter writer)
        {
            using (writer.PushSequence())
            using (writer.PushSetOf())
            using (writer.PushSequence()) { writer.WriteObjectIdentifier("2.5.4.3"); writer.WriteCharacterString(UniversalTagNumber.UTF8String, name); }
        }
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            // The context-specific [0] field holding 2 marks a version 3 certificate.
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) tbs.WriteInteger(2);
            tbs.WriteInteger(serial);
            Algorithm(tbs);
            Name(tbs);
            using (tbs.PushSequence()) { tbs.WriteUtcTime(DateTimeOffset.UtcNow); tbs.WriteUtcTime(DateTimeOffset.UtcNow.AddDays(days)); }
            // Issuer and subject are the same name, which makes the certificate self-signed.
            Name(tbs);
            var parameters = key.ExportParameters(false);
            // The public key is encoded as its own sequence of modulus and exponent and is then
            // wrapped in a bit string.
            var publicKey = new AsnWriter(AsnEncodingRules.DER);
            using (publicKey.PushSequence())
            {
                publicKey.WriteIntegerUnsigned(parameters.Modulus);
                publicKey.WriteIntegerUnsigned(parameters.Exponent);
            }
            using (tbs.PushSequence())
            {
                using (tbs.PushSequence()) { tbs.WriteObjectIdentifier("1.2.840.113549.1.1.1"); tbs.WriteNull(); }
                tbs.WriteBitString(publicKey.Encode());
            }
        }
        var signed = tbs.Encode();
        var certificate = new AsnWriter(AsnEncodingRules.DER);
        using (certificate.PushSequence())
        {
            certificate.WriteEncodedValue(signed);
            Algorithm(certificate);
            // The outer signature covers the exact encoded to-be-signed bytes, and the algorithm
            // written here matches the one inside them.
            certificate.WriteBitString(key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        return certificate.Encode();
    }

    static byte[] Certificate(string name)
    {
        using var key = RSA.Create(2048);
        return Certificate(key, name);
    }

    [Fact]
    public void OnlyASignatureByAPinnedKeyPasses()
    {
        var ours = Certificate("OblaLor");
        var theirs = Certificate("Someone else");
        string Problem(SignatureStatus status, byte[] signer) =>
            new Verifier(new Signatures(status, signer), [Spki.Sha256(ours)]).Problem("/d/OblaLor-Setup.exe");

        Assert.Null(Problem(SignatureStatus.Valid, ours));
        // A pinned key passes even when the chain ends at an untrusted root, so a pinned signer
        // need not chain to a trusted root.
        Assert.Null(Problem(SignatureStatus.UntrustedRoot, ours));
        // Messages use only the file name from the path, and an unpinned key is named by its pin.
        Assert.Equal($"OblaLor-Setup.exe is signed by a key that isn't pinned ({Spki.Sha256(theirs)})", Problem(SignatureStatus.Valid, theirs));
        Assert.Equal("OblaLor-Setup.exe isn't signed", Problem(SignatureStatus.Unsigned, ours));
        Assert.Equal("OblaLor-Setup.exe's signature is invalid: TRUST_E_BAD_DIGEST (changed after signing)", Problem(SignatureStatus.Invalid, ours));
        Assert.Equal("OblaLor-Setup.exe's signature names no signer", Problem(SignatureStatus.Valid, null));
        Assert.Equal("OblaLor-Setup.exe's signer certificate can't be read", Problem(SignatureStatus.Valid, [0x30, 0x03, 0x02, 0x01]));
    }

    [Fact]
    public void TheKeyPinIsTheSameForARenewedCertificate()
    {
        using var key = RSA.Create(2048);
        var first = Certificate(key, "OblaLor");
        // Same key with a new serial and validity: the pin hashes only the public key, so it stays
        // the same. A fresh key, as in the next assertion, gives a different pin.
        var renewed = Certificate(key, "OblaLor", serial: 2, days: 400);

        Assert.Equal(Spki.Sha256(first), Spki.Sha256(renewed));
        Assert.NotEqual(Spki.Sha256(first), Spki.Sha256(Certificate("OblaLor")));
    }

    [Fact]
    public void TrustCodesAreClassifiedAndWorded()
    {
        Assert.Equal(SignatureStatus.UntrustedRoot, SignatureCodes.Classify(SignatureCodes.Chaining));
        Assert.Equal(SignatureStatus.Unsigned, SignatureCodes.Classify(SignatureCodes.SubjectFormUnknown));
        Assert.Equal(SignatureStatus.Invalid, SignatureCodes.Classify(SignatureCodes.BadDigest));
        // A code with no known wording is shown as eight hex digits.
        Assert.Equal("0x00000001", SignatureCodes.Describe(1));
    }
}
