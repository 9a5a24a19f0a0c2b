namespace OblaLor.Setup.Core
{
    /// <summary>The outcome of one signature check</summary>
    public sealed record SignatureResult(SignatureStatus Status, byte[]? SignerCertificate, string Detail);
}
