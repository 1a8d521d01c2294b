// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono
// lacks: Mono.Security's X509CertificateBuilder signs the self-signed certificate and its PKCS12
// hands it back with the private key (Mono refuses the PrivateKey setter). Compiled only when not
// building on Windows.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;

namespace TalvoRa
{
    public sealed class CertificateRequest
    {
        private readonly string subjectName;
        private readonly RSA key;
        private readonly HashAlgorithmName hashAlgorithm;

        /// <summary>
        /// The padding argument is ignored in this stub, while the real CertificateRequest signs
        /// with the padding it is given.
        /// </summary>
        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            this.subjectName = subjectName;
            this.key = key;
            this.hashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Unlike the real CreateSelfSigned, which throws ArgumentException when notAfter is
        /// earlier than notBefore, this stub makes no check on the two dates.
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key.ExportParameters(true));
                byte[] serial = Guid.NewGuid().ToByteArray();
                serial[0] &= 0x7F;
                var builder = new X509CertificateBuilder(3)
                {
                    SerialNumber = serial, IssuerName = subjectName, SubjectName = subjectName,
                    NotBefore = notBefore.UtcDateTime, NotAfter = notAfter.UtcDateTime,
                    SubjectPublicKey = rsa, Hash = hashAlgorithm.Name
                };
                string password = Guid.NewGuid().ToString("N");
                var pkcs12 = new PKCS12 { Password = password };
                pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(rsa)));
                pkcs12.AddPkcs8ShroudedKeyBag(rsa);
                return new X509Certificate2(pkcs12.GetBytes(), password, X509KeyStorageFlags.Exportable);
            }
        }
    }
}
