// Stand-in for System.Security.Cryptography.RSACng, which Mono lacks: an RSA key of the asked
// size, held by Mono's RSACryptoServiceProvider. Compiled only when not building on Windows.
using System.Security.Cryptography;

namespace TalvoRa
{
    public sealed class RSACng : RSA
    {
        private readonly RSA inner;

        public RSACng(int keySize)
        {
            inner = new RSACryptoServiceProvider(keySize);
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
