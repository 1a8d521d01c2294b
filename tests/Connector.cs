/*
 * Unit tests of the connector's window jobs that need no server: link parsing, command-line
 * checks, challenge validation, DPS reading and signing, the offline request-to-response round
 * trip and the startup Run value. The constants and the Certificate and Challenge helpers are also
 * used by the Links tests. Certificate takes the first certificate Core.Certificates lists, so the
 * signing tests need one with an RSA private key in the store. The startup test writes to the
 * current user's registry and, when it passes, ends with its Run value removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace TalvoRa.Tests
{
    /// <summary>
    /// The window's own jobs, through the code the window calls, and the rules they rest on.
    /// </summary>
    public class Connector
    {
        /// <summary>
        /// A CNPJ of 14 digits. It goes into the prest element of Dps, into every challenge, and,
        /// through the Links tests, into the Gestor's requests.
        /// </summary>
        internal const string Cnpj = "11222333000181";
        /// <summary>
        /// Sixty-four lowercase hex digits, used as the challenge line and as a link token. The
        /// parse test refuses its uppercase form, so tokens must be lowercase. In Links it serves
        /// as a token that is well formed but wrong.
        /// </summary>
        internal static readonly string Hex = new string('a', 64);
        /// <summary>
        /// A minimal homologation DPS (tpAmb 2) whose infDPS Id is "DPS" followed by 42 ones. The
        /// bad inputs in the tests are made by string replacement on this exact text, such as
        /// "&lt;tpAmb&gt;2" and "DPS1111", so editing it can turn those replacements into no-ops.
        /// </summary>
        internal static readonly string Dps = "<DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infDPS Id=\"DPS" + new string('1', 42)
            + "\"><tpAmb>2</tpAmb><prest><CNPJ>" + Cnpj + "</CNPJ></prest></infDPS></DPS>";

        /// <summary>The test certificate in Mono's CurrentUser\My store, as the window lists it.</summary>
        internal static X509Certificate2 Certificate() => Core.Certificates().First();

        /// <summary>
        /// expires is used as given, in the unit Core.Now returns. The message repeats origin,
        /// CNPJ, id and expires line by line after a fixed header. So a test that changes a field,
        /// or a message line such as "Desafio: ", builds a request whose parts disagree.
        /// </summary>
        internal static Request Challenge(long expires)
        {
            // A fresh id on each call, so no two challenges share a requestId.
            string id = Guid.NewGuid().ToString();
            return new Request { version = 1, requestId = id, origin = Core.Origin, company = "EMPRESA TESTE LTDA", cnpj = Cnpj, expires = expires,
                message = "DRAREVIO Gestor NFSe - teste de assinatura v1\n" + Core.Origin + "\nEmpresa: " + Cnpj + "\nSolicitacao: " + id
                    + "\nExpira: " + expires + "\nDesafio: " + Hex + "\nEste teste nao emite nota nem autoriza representacao fiscal." };
        }

        [Fact]
        public void LaunchParseTakesOnlyWellFormedLinks()
        {
            string id = Guid.NewGuid().ToString();
            Launch launch = Launch.Parse("lmrnfse://emit/" + id + "/" + Hex + "/");
            Assert.Equal(new[] { "emit", id, Hex }, new[] { launch.Mode, launch.Id, launch.Token });
            // In turn these are: an unknown mode "sign", an uppercase token, an id made only of
            // dashes, a query string, a path after the token, and null.
            foreach (string link in new[] { "lmrnfse://sign/" + id + "/" + Hex, "lmrnfse://emit/" + id + "/" + Hex.ToUpperInvariant(),
                "lmrnfse://emit/" + new string('-', 36) + "/" + Hex, "lmrnfse://emit/" + id + "/" + Hex + "?x=1", "lmrnfse://emit/" + id + "/" + Hex + "/../a", null })
                Assert.ThrowsAny<Exception>(() => Launch.Parse(link));
        }

        /// <summary>
        /// Accepted are no arguments, a single --background, or a single link. Refused are a
        /// repeated switch and any other switch.
        /// </summary>
        [Fact]
        public void ValidateArgumentsTakesNoneTheBackgroundSwitchOrOneLink()
        {
            ResidentApplication.ValidateArguments(new string[0]);
            ResidentApplication.ValidateArguments(new[] { "--background" });
            ResidentApplication.ValidateArguments(new[] { "lmrnfse://cancel/" + Guid.NewGuid() + "/" + Hex });
            Assert.ThrowsAny<Exception>(() => ResidentApplication.ValidateArguments(new[] { "--background", "--background" }));
            Assert.ThrowsAny<Exception>(() => ResidentApplication.ValidateArguments(new[] { "--self-test" }));
        }

        /// <summary>
        /// The expiry must lie strictly after Core.Now(). Now()+900 passes, while Now() itself and
        /// Now()+961 fail, so the upper limit lies between 900 and 960 units ahead.
        /// </summary>
        [Fact]
        public void CoreValidateRefusesWhatIsNotThisPortalsLiveChallenge()
        {
            Core.Validate(Challenge(Core.Now() + 900));
            Assert.ThrowsAny<Exception>(() => Core.Validate(Challenge(Core.Now())));
            Assert.ThrowsAny<Exception>(() => Core.Validate(Challenge(Core.Now() + 961)));
            Request foreign = Challenge(Core.Now() + 900);
            foreign.origin = "https://invalid.example";
            Assert.ThrowsAny<Exception>(() => Core.Validate(foreign));
            Request lowercase = Challenge(Core.Now() + 900);
            // A CNPJ with letters in place of its first two digits is refused.
            lowercase.cnpj = "ab222333000181";
            Assert.ThrowsAny<Exception>(() => Core.Validate(lowercase));
            Request other = Challenge(Core.Now() + 900);
            // With the "Desafio: " line renamed, the message no longer has the test's shape, and
            // Validate reports exactly this text.
            other.message = other.message.Replace("Desafio: ", "Documento: ");
            Assert.Equal("O conteúdo não é um teste de assinatura do Gestor.", Assert.ThrowsAny<Exception>(() => Core.Validate(other)).Message);
        }

        /// <summary>
        /// Read with no environment argument accepts tpAmb 2 only. Passing "production" lets tpAmb
        /// 1 through, and an unknown name such as "test" is refused.
        /// </summary>
        [Fact]
        public void DpsSignerReadTakesOneHomologationDpsWithOneIdentifier()
        {
            Assert.NotNull(DpsSigner.Read(Dps));
            Assert.NotNull(DpsSigner.Read(Dps.Replace("<tpAmb>2", "<tpAmb>1"), "production"));
            // In turn these are refused: a production DPS read without "production", a DOCTYPE
            // with an entity, a second Id attribute, an Id with letters after "DPS", and a root
            // other than DPS.
            foreach (string xml in new[] { Dps.Replace("<tpAmb>2", "<tpAmb>1"), "<!DOCTYPE DPS [<!ENTITY a 'b'>]>" + Dps,
                Dps.Replace("<prest>", "<prest Id=\"x\">"), Dps.Replace("DPS1111", "DPSabcd"), Dps.Replace("<DPS ", "<NFSe ").Replace("</DPS>", "</NFSe>") })
                Assert.ThrowsAny<Exception>(() => DpsSigner.Read(xml));
            Assert.ThrowsAny<Exception>(() => DpsSigner.Read(Dps, "test"));
        }

        [Fact]
        public void OfflineTestSignsARequestFileIntoAResponseFile()
        {
            string folder = Programs.Temp(), file = Path.Combine(folder, "teste.drarevio-request");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(Challenge(Core.Now() + 900)));
            // As "Abrir teste em arquivo" reads, checks and signs it.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 12000, RecursionLimit = 8 };
            // The same limits the window uses: at most 12000 characters of JSON and 8 levels of
            // nesting.
            Request request = serializer.Deserialize<Request>(File.ReadAllText(file, Encoding.UTF8));
            Core.Validate(request);
            using (X509Certificate2 certificate = Certificate())
            {
                // Written as UTF-8 without a byte order mark, then read back the way the Gestor
                // would read it.
                File.WriteAllText(Path.Combine(folder, "resultado-certificado.drarevio-response"), Core.Respond(request, certificate), new UTF8Encoding(false));
                // The response is a flat JSON object of strings holding at least requestId,
                // certificateDer and signatureBase64.
                var response = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, "resultado-certificado.drarevio-response")));
                Assert.Equal(request.requestId, response["requestId"]);
                using (var signer = new X509Certificate2(Convert.FromBase64String(response["certificateDer"])))
                using (RSA key = signer.GetRSAPublicKey())
                {
                    Assert.Equal(certificate.Thumbprint, signer.Thumbprint);
                    // The signature is RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the
                    // message as sent.
                    Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(request.message), Convert.FromBase64String(response["signatureBase64"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
                // Now()-1 has already expired, and Respond refuses it by itself without a prior
                // Validate, with the message shown to the user.
                Request expired = Challenge(Core.Now() - 1);
                Assert.Equal("Teste inválido ou vencido. Gere outro no Gestor.", Assert.ThrowsAny<Exception>(() => Core.Respond(expired, certificate)).Message);
            }
        }

        /// <summary>
        /// Reads a DPS file, signs it, saves the result next to it and verifies the saved file with
        /// the certificate.
        /// </summary>
        [Fact]
        public void DpsTestSignsAHomologationDpsThatVerifies()
        {
            string folder = Programs.Temp(), file = Path.Combine(folder, "nota.xml");
            File.WriteAllText(file, Dps);
            using (X509Certificate2 certificate = Certificate())
            {
                // As "Assinar DPS de teste" reads, signs and saves it.
                XmlDocument document = DpsSigner.Read(File.ReadAllText(file), "homologation");
                // For "nota.xml" this gives "nota-assinado.xml" in the same folder.
                string signedFile = Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + "-assinado.xml");
                File.WriteAllText(signedFile, DpsSigner.Sign(document, certificate, false, "homologation"), new UTF8Encoding(false));
                // Whitespace is preserved so the document checked is byte for byte the one signed.
                // Dropping whitespace nodes could change the canonical form and fail the check.
                var signed = new XmlDocument { PreserveWhitespace = true };
                signed.Load(signedFile);
                var verifier = new SignedXml(signed);
                verifier.LoadXml((XmlElement)signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                // With verifySignatureOnly set to true this checks only the signature against the
                // certificate's key, not the certificate's chain.
                Assert.True(verifier.CheckSignature(certificate, true));
                // The single reference points at the infDPS Id, so the signature covers the infDPS
                // element.
                Assert.Equal("#" + "DPS" + new string('1', 42), ((Reference)verifier.SignedInfo.References[0]).Uri);
                // Dps has no service value element, so the summary reports it as not given.
                Assert.Contains("Valor: não informado", DpsSigner.Summary(document));
                // A DPS that already carries a signature is refused when read again.
                Assert.ThrowsAny<Exception>(() => DpsSigner.Read(File.ReadAllText(signedFile)));
            }
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesOnlyItsOwnRunValue()
        {
            // The current user's Run key, under which each program's start command is one named
            // value.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            string exe = Path.Combine(Programs.Temp(), "DRAREVIO-Conector.exe"), other = Path.Combine(Programs.Temp(), "outro.exe");
            StartupSettings.SetFor(exe, true);
            Assert.True(StartupSettings.EnabledFor(exe));
            // The value is named DRAREVIOConector and holds the quoted exe path followed by
            // --background.
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("\"" + exe + "\" --background", key.GetValue("DRAREVIOConector"));
            // Turning startup off for another exe path leaves this exe's value in place, so
            // removal depends on the path as well as the value name.
            StartupSettings.SetFor(other, false);
            Assert.True(StartupSettings.EnabledFor(exe));
            StartupSettings.SetFor(exe, false);
            Assert.False(StartupSettings.EnabledFor(exe));
            // After turning it off, the value itself is gone, not merely emptied.
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("DRAREVIOConector"));
        }
    }
}
