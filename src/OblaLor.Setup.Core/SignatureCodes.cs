/*
 * Turns the uint a Windows trust check returns into one of four statuses and into readable text,
 * and holds the key pins this build accepts. Classify decides what the installer does and Describe
 * only supplies wording. A code that neither switch names is classed as Invalid and shown in
 * eight-digit hex form; for example, 1 prints as 0x00000001.
 */
using System.Collections.Generic;

namespace OblaLor.Setup.Core
{
    /// The values WinVerifyTrust gives back, as the SDK spells them
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/trust-error-codes
    public static class SignatureCodes
    {
        /// <summary>
        /// Zero is the only code that Classify reports as Valid.
        /// </summary>
        public const uint Success = 0;
        /// <summary>
        /// Classify groups this with SubjectFormUnknown as Unsigned, so the message says the file
        /// isn't signed rather than that its signature is broken.
        /// </summary>
        public const uint NoSignature = 0x800B0100;
        public const uint UntrustedRoot = 0x800B0109;
        /// <summary>
        /// Classify treats this like UntrustedRoot, so a chain that can't be built is handled the
        /// same as one ending at an unknown root, and the key pin then decides.
        /// </summary>
        public const uint Chaining = 0x800B010A;
        /// <summary>The file changed after it was signed</summary>
        public const uint BadDigest = 0x80096010;
        /// <summary>
        /// BadDigest, above, has no case in Classify, so it reaches Invalid through the default
        /// arm, while this code counts as Unsigned.
        /// </summary>
        public const uint SubjectFormUnknown = 0x800B0003;

        /// The four states the result tells apart
        /// Chaining counts as an untrusted root; every code not named here counts as invalid
        public static SignatureStatus Classify(uint result) => result switch
        {
            Success => SignatureStatus.Valid,
            UntrustedRoot or Chaining => SignatureStatus.UntrustedRoot,
            NoSignature or SubjectFormUnknown => SignatureStatus.Unsigned,
            _ => SignatureStatus.Invalid,
        };

        /// What the trust provider returned, in words
        public static string Describe(uint result) => result switch
        {
            Success => "valid",
            NoSignature => "TRUST_E_NOSIGNATURE",
            UntrustedRoot => "CERT_E_UNTRUSTEDROOT",
            Chaining => "CERT_E_CHAINING",
            BadDigest => "TRUST_E_BAD_DIGEST (changed after signing)",
            SubjectFormUnknown => "TRUST_E_SUBJECT_FORM_UNKNOWN",
            _ => $"0x{result:X8}",
        };
    }

    /// <summary>The public keys OblaLor code is signed with</summary>
    public static class Pins
    {
        /// <summary>OblaLor's own signing key</summary>
        public const string OblaLor = "yKbcWNS4fHIGye53AWs7mRbQJwnbeAJKeK+5hL0Lr3w=";

        /// <summary>The key of the internal test certificate</summary>
        public const string InternalTest = "N9kbYe2K4Lggri/yvT+gxKzswyaeNWpRrc1u6FS2K2I=";

        /// <summary>What this build of the installer accepts, decided at build time</summary>
        public static readonly IReadOnlyList<string> ForThisBuild = [OblaLor];
    }
}
