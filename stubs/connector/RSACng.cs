// Stand-in for System.Security.Cryptography.RSACng, which Mono lacks: an RSA key of the asked
// size, held by Mono's RSACryptoServiceProvider. Mono's PKCS12 loses a private key whose D, DP,
// DQ or InverseQ starts with a zero byte (CertificateRequest loads its certificate that way), so
// such a key is drawn again. Compiled only when not building on Windows.
using System;
using System.Security.Cryptography;

namespace TalvoRa
{
    public sealed class RSACng : RSA
    {
        private RSA inner;

        public RSACng(int keySize)
        {
            RSAParameters p;
            do
            {
                inner?.Dispose();
                inner = new RSACryptoServiceProvider(keySize);
                p = inner.ExportParameters(true);
            } while (Array.Exists(new[] { p.D, p.DP, p.DQ, p.InverseQ }, value => value[0] == 0));
            KeySizeValue = keySize;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters) => inner.ExportParameters(includePrivateParameters);

        public override void ImportParameters(RSAParameters parameters) => inner.ImportParameters(parameters);

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
