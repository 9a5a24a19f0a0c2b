/*
 * Hashes a DER certificate's SubjectPublicKeyInfo into the base64 pin form, and Verifier uses that
 * hash to decide whether a package may be installed. Verifier reads the signature through
 * ISignatureReader and rejects an unsigned or invalid file on its status alone. A valid or
 * untrusted-root signature must also carry a signer certificate whose key hash exactly matches one
 * of the pins. Each outcome is either a sentence naming the file or null when the file passes.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace OblaLor.Setup.Core
{
    /// The fingerprint the pins are written as
    /// https://www.rfc-editor.org/rfc/rfc7469#section-2.4
    public static class Spki
    {
        /// <summary>The base64 SHA-256 of the certificate's public key</summary>
        /// <remarks>It's the same for a new certificate bought for an old key, so a renewal doesn't
        /// change it</remarks>
        /// <exception cref="FormatException">If the certificate can't be read</exception>
        public static string Sha256(byte[] certificateDer)
        {
            try
            {
                // Reads the outer Certificate SEQUENCE and takes only its first element, the
                // to-be-signed part, so the signature algorithm and value that follow are never
                // examined.
                var certificate = new AsnReader(certificateDer, AsnEncodingRules.DER).ReadSequence();
                var signed = certificate.ReadSequence();
                // [0]  EXPLICIT Version DEFAULT v1
                if (signed.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
                {
                    // The version is optional, so it is skipped only when the [0] tag is present;
                    // a v1 certificate starts directly at serialNumber.
                    signed.ReadEncodedValue();
                }

                // serialNumber, signature, issuer, validity, subject: five fields this doesn't want
                for (var skipped = 0; skipped < 5; skipped++) signed.ReadEncodedValue();

                // After the five skips, the next element has to be the key SEQUENCE; anything else
                // means the structure can't be pinned.
                if (!signed.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    throw new FormatException("The certificate has no SubjectPublicKeyInfo");
                }
                // Hashes the whole encoded SubjectPublicKeyInfo, including tag, length and
                // algorithm identifier, so two keys with the same bits but a different algorithm
                // give different pins.
                return Convert.ToBase64String(SHA256.HashData(signed.ReadEncodedValue().Span));
            }
            catch (AsnContentException cause)
            {
                // ASN.1 read errors are rewrapped here, so a caller only needs to catch
                // FormatException, as Problem does.
                throw new FormatException("The certificate can't be read", cause);
            }
        }
    }

    /// <summary>The installer's check of a package before it installs anything</summary>
    public sealed class Verifier
    {
        private ISignatureReader signatures;
        private IReadOnlyList<string> pins;

        /// <summary>
        /// Each pin must be in the exact base64 form that Spki.Sha256 returns, because Problem
        /// compares them as plain strings.
        /// </summary>
        public Verifier(ISignatureReader signatures, IReadOnlyList<string> pins)
        {
            this.signatures = signatures;
            this.pins = pins;
        }

        /// <summary>Why this file can't be installed, or null if it can</summary>
        /// <remarks>Names the file, because the student reads this and not a path</remarks>
        public string? Problem(string path)
        {
            var name = System.IO.Path.GetFileName(path);
            var signature = signatures.Read(path);
            switch (signature.Status)
            {
                case SignatureStatus.Unsigned:
                    return $"{name} isn't signed";
                case SignatureStatus.Invalid:
                    return $"{name}'s signature is invalid: {signature.Detail}";
                case SignatureStatus.Valid:
                // An untrusted root isn't rejected at this point; the pin match below alone
                // decides whether a signer that chains to no trusted root is accepted.
                case SignatureStatus.UntrustedRoot:
                    break;
                // Every status is handled above, so landing here is a bug in this class
                default:
                    throw new ArgumentOutOfRangeException(nameof(path), signature.Status, "Unknown signature status");
            }

            // The status says the file wasn't changed; the pin says it's OblaLor's
            if (signature.SignerCertificate is null)
            {
                // A good status isn't enough on its own, because without a certificate there is no
                // key to compare with the pins.
                return $"{name}'s signature names no signer";
            }
            string who;
            try
            {
                who = Spki.Sha256(signature.SignerCertificate);
            }
            catch (FormatException)
            {
                return $"{name}'s signer certificate can't be read";
            }
            // Uses ordinal comparison because base64 is case-sensitive, and puts the unmatched
            // hash in the message so it can be checked against the pin list.
            return pins.Contains(who, StringComparer.Ordinal)
                ? null
                : $"{name} is signed by a key that isn't pinned ({who})";
        }
    }
}
