using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace TalvoRa.Tests
{
    /// <summary>
    /// The Gestor's links, through the connector's own classes in the order its windows join them,
    /// against the stand-in servers (stubs/servers, started by build-and-test.sh).
    /// </summary>
    public class Links
    {
        /// <summary>
        /// Sends a GET when body is null and otherwise POSTs body as JSON. Either way the reply is
        /// parsed into a dictionary. Reopen passes an empty anonymous object, which is not null, so
        /// it POSTs "{}".
        /// </summary>
        static Dictionary<string, object> Gestor(string path, object body = null)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                string url = "https://portal.example/gestor/" + path;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body == null ? web.DownloadString(url) : web.UploadString(url, new JavaScriptSerializer().Serialize(body)));
            }
        }

        static string Emission(string environment, decimal value) => (string)Gestor("emission", new { company = "EMPRESA TESTE LTDA", cnpj = Connector.Cnpj,
            customer = "Cliente Exemplo", value, competence = "2026-12-01", environment })["link"];

        /// <summary>
        /// Asks the Gestor for a new link to the same request id, as a user reopening the request
        /// would.
        /// </summary>
        static string Reopen(Launch launch) => (string)Gestor("requests/" + launch.Id + "/reopen", new { })["link"];

        /// <summary>What EmissionWindow does from its Shown to the end of Confirm.</summary>
        static async Task<Tuple<EmissionResult, bool, EmissionDiagnostics.Context>> Emit(string link, X509Certificate2 certificate)
        {
            // Emission calls use the key "action" and pass true, false to Remote.Post. The
            // cancellation calls in Cancel use "operation" and pass true, true.
            Launch launch = Launch.Parse(link);
            EmissionRequest pending = NationalEmission.Json().Deserialize<EmissionRequest>(await Remote.Post(new { action = "request", id = launch.Id, token = launch.Token }, true, false));
            // The pending request is checked against the link before anything is signed for it.
            NationalEmission.Validate(pending, launch);
            var received = NationalEmission.Json().Deserialize<Dictionary<string, object>>(await Remote.Post(new { action = "begin", id = launch.Id, token = launch.Token,
                proof = NationalEmission.Proof(launch.Id, pending.challenge, certificate) }, true, false));
            // A reply without canSend counts as false. Then Execute is not allowed to send and, as
            // the reopening tests show, only queries.
            bool canSend = received.ContainsKey("canSend") && Convert.ToBoolean(received["canSend"]);
            // Begun before Execute, so what Execute logs belongs to this context, which the
            // rejection test then reads.
            var diagnostics = EmissionDiagnostics.Begin();
            EmissionResult result = await NationalEmission.Execute(pending, certificate, canSend);
            // The proof text is a fixed header line, then the id, status, hash of the XML, hash of
            // the PDF and message, joined by newlines. The complete call carries these same values
            // next to it.
            string proof = "DRAREVIO NFS-e retorno v1\n" + launch.Id + "\n" + result.status + "\n" + NationalEmission.Hash(result.xml) + "\n" + NationalEmission.Hash(result.pdf) + "\n" + result.message;
            await Remote.Post(new { action = "complete", id = launch.Id, token = launch.Token, status = result.status, xml = result.xml, pdf = result.pdf, message = result.message,
                proof = NationalEmission.Proof(launch.Id, proof, certificate) }, true, false);
            return Tuple.Create(result, canSend, diagnostics);
        }

        /// <summary>What CancellationWindow does from its Shown to the end of Confirm.</summary>
        static async Task<Tuple<CancellationResult, bool>> Cancel(string link, X509Certificate2 certificate)
        {
            // The same flow as Emit with the cancellation request type.
            Launch launch = Launch.Parse(link);
            CancellationRequest pending = NationalEmission.Json().Deserialize<CancellationRequest>(await Remote.Post(new { operation = "request", id = launch.Id, token = launch.Token }, true, true));
            NationalCancellation.Validate(pending, launch);
            var check = NationalEmission.Json().Deserialize<Dictionary<string, object>>(await Remote.Post(new { operation = "begin", id = launch.Id, token = launch.Token,
                proof = NationalEmission.Proof(launch.Id, pending.challenge, certificate) }, true, true));
            bool canSend = check.ContainsKey("canSend") && Convert.ToBoolean(check["canSend"]);
            CancellationResult result = await NationalCancellation.Execute(pending, certificate, canSend);
            // As in Emit, but with its own header line and no PDF hash line, since a cancellation
            // returns only XML.
            string proof = "DRAREVIO cancelamento retorno v1\n" + launch.Id + "\n" + result.status + "\n" + NationalEmission.Hash(result.xml) + "\n" + result.message;
            await Remote.Post(new { operation = "complete", id = launch.Id, token = launch.Token, status = result.status, xml = result.xml, message = result.message,
                proof = NationalEmission.Proof(launch.Id, proof, certificate) }, true, true);
            return Tuple.Create(result, canSend);
        }

        /// <summary>The XML with its signature replaced by one over the element with that Id, by this certificate.</summary>
        static string Resigned(string xml, string id, X509Certificate2 certificate)
        {
            // Whitespace is kept so the rest of the document stays as the national API signed it.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            // Drops the current Signature element under the root before a new one is computed over
            // the same element.
            doc.DocumentElement.RemoveChild(doc.DocumentElement["Signature", SignedXml.XmlDsigNamespaceUrl]);
            using (RSA key = certificate.GetRSAPrivateKey())
            {
                var signed = new SignedXml(doc) { SigningKey = key };
                var reference = new Reference("#" + id);
                // The enveloped transform leaves the Signature element, which is appended inside
                // the signed tree, out of its own digest.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signed.AddReference(reference);
                // The certificate is embedded in KeyInfo, so the new signature verifies
                // mathematically with the embedded key. What makes it wrong is only who issued the
                // signer.
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                signed.ComputeSignature();
                // GetXml returns an element that belongs to another document, so it must be
                // imported before it can be appended.
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            }
            return doc.OuterXml;
        }

        [Fact]
        public async Task CertificateLinkConnectsAndRemembersTheChosenCertificate()
        {
            Launch launch = Launch.Parse((string)Gestor("certificate", new { company = "EMPRESA TESTE LTDA", cnpj = Connector.Cnpj })["link"]);
            // As Window.ReceiveLaunch, then ConfirmRemote.
            Request received = new JavaScriptSerializer().Deserialize<Request>(await Remote.Post(new { action = "request", requestId = launch.Id, token = launch.Token }));
            // Validation runs before anything is signed, as in the window.
            Core.Validate(received);
            Assert.Equal(launch.Id, received.requestId);
            Assert.Equal("EMPRESA TESTE LTDA", received.company);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                // Respond returns JSON text. Parsing it back into an object sends it nested inside
                // the complete body, not as one quoted string.
                object signed = new JavaScriptSerializer().DeserializeObject(Core.Respond(received, certificate));
                await Remote.Post(new { action = "complete", requestId = launch.Id, token = launch.Token, response = signed });
                // The choice is keyed by CNPJ, and Remembered returns the stored thumbprint.
                Remote.Remember(received.cnpj, certificate.Thumbprint);
                Assert.Equal(certificate.Thumbprint, Remote.Remembered(Connector.Cnpj));
                // The portal's record holds the signing certificate's DER bytes in Base64.
                Assert.Equal(Convert.ToBase64String(certificate.RawData), Gestor("requests/" + launch.Id)["Certificate"]);
            }
            Remote.Forget(Connector.Cnpj);
            // After Forget, Remembered gives an empty string, not null.
            Assert.Equal("", Remote.Remembered(Connector.Cnpj));
            // Answered once.
            await Assert.ThrowsAsync<RemoteError>(() => Remote.Post(new { action = "request", requestId = launch.Id, token = launch.Token }));
        }

        [Fact]
        public async Task CertificateLinkRefusesAForeignIdAWrongTokenAndAnExpiredRequest()
        {
            Launch launch = Launch.Parse((string)Gestor("certificate", new { company = "EMPRESA TESTE LTDA", cnpj = Connector.Cnpj })["link"]);
            // An unknown id gives HTTP 404, and a well-formed but wrong token gives 403. Both
            // surface as RemoteError with the status in the message.
            Assert.Contains("HTTP 404", (await Assert.ThrowsAsync<RemoteError>(() => Remote.Post(new { action = "request", requestId = Guid.NewGuid().ToString(), token = launch.Token }))).Message);
            Assert.Contains("HTTP 403", (await Assert.ThrowsAsync<RemoteError>(() => Remote.Post(new { action = "request", requestId = launch.Id, token = Connector.Hex }))).Message);
            Request received = new JavaScriptSerializer().Deserialize<Request>(await Remote.Post(new { action = "request", requestId = launch.Id, token = launch.Token }));
            // With the expiry set to the current time the request counts as expired, the same rule
            // the Connector tests check.
            received.expires = Core.Now();
            Assert.ThrowsAny<Exception>(() => Core.Validate(received));
        }

        [Fact]
        public async Task EmitLinkIssuesTheNfseAndReopeningOnlyQueries()
        {
            string link = Emission("homologation", 150.5m);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                var first = await Emit(link, certificate);
                // The first run may send, so the NFS-e is issued now.
                Assert.True(first.Item2);
                Assert.Equal("authorized", first.Item1.status);
                Assert.StartsWith("NFS-e de homologação recebida.", first.Item1.message);
                // The PDF arrives as Base64, and its decoded bytes begin with the PDF signature
                // "%PDF-".
                Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(Convert.FromBase64String(first.Item1.pdf)));
                var recorded = Gestor("requests/" + Launch.Parse(link).Id);
                Assert.Equal("authorized", recorded["Status"]);
                // The portal recorded exactly the XML the connector received and passed on.
                Assert.Equal(first.Item1.xml, recorded["Recorded"]);
                // The API refuses a DPS sent twice, so "authorized" again means it was only queried.
                var again = await Emit(Reopen(Launch.Parse(link)), certificate);
                // The reopened request gets canSend false yet returns the same XML, so the
                // existing NFS-e was fetched and not issued again.
                Assert.False(again.Item2);
                Assert.Equal("authorized", again.Item1.status);
                Assert.Equal(first.Item1.xml, again.Item1.xml);
            }
        }

        [Fact]
        public async Task EmitLinkReportsARejectionAndLogsItsDiagnostic()
        {
            string link = Emission("homologation", 0m);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                var rejected = await Emit(link, certificate);
                Assert.Equal("rejected", rejected.Item1.status);
                Assert.Contains("E0312", rejected.Item1.message);
                Assert.Equal("rejected", Gestor("requests/" + Launch.Parse(link).Id)["Status"]);
                // Diagnostics go to a file named by the UTC date, ending in a form such as
                // diagnostico-YYYYMMDD.log. Item3 is the context Emit began.
                Assert.EndsWith("diagnostico-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log", rejected.Item3.File);
                // The spaces around " id=" keep an id from matching inside a longer token on
                // another line.
                string line = Array.Find(File.ReadAllLines(rejected.Item3.File), l => l.Contains(" id=" + rejected.Item3.Id + " "));
                // The line records the HTTP status of the API reply and the connector version
                // given by Product.Version.
                Assert.Contains(" http=400 connector=0.6.6 ", line);
                // The CNPJ is kept out of the log line.
                Assert.DoesNotContain(Connector.Cnpj, line);
            }
        }

        [Fact]
        public async Task EmitRefusesATamperedNfse()
        {
            string link = Emission("homologation", 10m);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                var issued = await Emit(link, certificate);
                Assert.Equal("authorized", issued.Item1.status);
                // The access key is the 50 digits after "NFS" in the NFS-e's Id attribute.
                string key = System.Text.RegularExpressions.Regex.Match(issued.Item1.xml, "Id=\"NFS([0-9]{50})\"").Groups[1].Value;
                // Changes the amount from 10.00 to 1000.00 while keeping the old signature, then
                // gzips it into the field the API reply uses.
                string tampered = NationalEmission.Json().Serialize(new { chaveAcesso = key, nfseXmlGZipB64 = NationalEmission.Compress(issued.Item1.xml.Replace(">10.00<", ">1000.00<")) });
                // Every national API call now gets status 200 with this body. The field is static,
                // so the finally below puts null back before other tests run.
                NationalEmission.testTransport = (url, body, c) => Task.FromResult(new NationalReply { Status = 200, Bytes = Encoding.UTF8.GetBytes(tampered) });
                try
                {
                    // Only dpsId is needed here. With canSend false, Execute asks for the NFS-e
                    // instead of sending a DPS, and the tampered reply comes back.
                    var pending = new EmissionRequest { dpsId = System.Text.RegularExpressions.Regex.Match(issued.Item1.xml, "Id=\"(DPS[0-9A-Z]{42})\"").Groups[1].Value };
                    Assert.Equal("Assinatura da NFS-e inválida.", (await Assert.ThrowsAnyAsync<Exception>(() => NationalEmission.Execute(pending, certificate, false))).Message);
                    // Signed anew by a certificate that no trusted authority issued.
                    tampered = NationalEmission.Json().Serialize(new { chaveAcesso = key, nfseXmlGZipB64 = NationalEmission.Compress(Resigned(issued.Item1.xml, "NFS" + key, certificate)) });
                    // The re-signed XML has a valid signature, yet it gets the same message, so
                    // the check also covers who signed the NFS-e.
                    Assert.Equal("Assinatura da NFS-e inválida.", (await Assert.ThrowsAnyAsync<Exception>(() => NationalEmission.Execute(pending, certificate, false))).Message);
                }
                finally { NationalEmission.testTransport = null; }
            }
        }

        [Fact]
        public async Task CancelLinkCancelsTheNfseAndReopeningOnlyQueries()
        {
            // Production is used here, so the cancellation path is also checked for that
            // environment's messages.
            string emission = Emission("production", 80m);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                var issued = await Emit(emission, certificate);
                Assert.StartsWith("NFS-e de produção recebida.", issued.Item1.message);
                // The cancellation refers to the emission's request id, with reason "1" and a
                // justification text.
                string link = (string)Gestor("cancellation", new { emission = Launch.Parse(emission).Id, reason = "1", justification = "Erro na emissão do documento fiscal" })["link"];
                var first = await Cancel(link, certificate);
                Assert.True(first.Item2);
                Assert.Equal("cancelled", first.Item1.status);
                Assert.Equal("Cancelamento em produção confirmado pelo autorizador.", first.Item1.message);
                var recorded = Gestor("requests/" + Launch.Parse(link).Id);
                Assert.Equal("cancelled", recorded["Status"]);
                // As with emission, the portal keeps the exact event XML the connector returned.
                Assert.Equal(first.Item1.xml, recorded["Recorded"]);
                // The API refuses a second cancellation, so "cancelled" again means it was only queried.
                var again = await Cancel(Reopen(Launch.Parse(link)), certificate);
                // canSend false on the reopened link, yet the status is still "cancelled", from a
                // query.
                Assert.False(again.Item2);
                Assert.Equal("cancelled", again.Item1.status);
            }
        }

        [Fact]
        public async Task CancelRefusesATamperedEvent()
        {
            string emission = Emission("homologation", 20m);
            using (X509Certificate2 certificate = Connector.Certificate())
            {
                await Emit(emission, certificate);
                string link = (string)Gestor("cancellation", new { emission = Launch.Parse(emission).Id, reason = "2", justification = "Serviço não prestado ao tomador" })["link"];
                Launch launch = Launch.Parse(link);
                // The pending request is fetched before Cancel completes the link, so its key is
                // at hand for the checks below.
                CancellationRequest pending = NationalEmission.Json().Deserialize<CancellationRequest>(await Remote.Post(new { operation = "request", id = launch.Id, token = launch.Token }, true, true));
                var cancelled = await Cancel(link, certificate);
                // Changing the justification text inside the returned event breaks its signature.
                string tampered = NationalEmission.Json().Serialize(new { eventoXmlGZipB64 = NationalEmission.Compress(cancelled.Item1.xml.Replace("Serviço não prestado", "Servico nao prestado")) });
                NationalEmission.testTransport = (url, body, c) => Task.FromResult(new NationalReply { Status = 200, Bytes = Encoding.UTF8.GetBytes(tampered) });
                try
                {
                    // A new context begun just before Execute, so EventCapture reflects this call.
                    // The test expects the refused event to have been saved.
                    EmissionDiagnostics.Context diagnostics = EmissionDiagnostics.Begin();
                    // The task is awaited synchronously so ThrowsAny sees the exception itself.
                    Assert.ThrowsAny<Exception>(() => NationalCancellation.Execute(pending, certificate, false).GetAwaiter().GetResult());
                    Assert.Equal("saved", diagnostics.EventCapture);
                }
                finally { NationalEmission.testTransport = null; }
                // An event re-signed with the test certificate over the element "EVT" + key +
                // "101101001" is refused by CheckEvent with the event-signature message, despite
                // its valid signature.
                Assert.Equal("Assinatura fiscal do evento inválida.", Assert.ThrowsAny<Exception>(() =>
                    NationalCancellation.CheckEvent(Resigned(cancelled.Item1.xml, "EVT" + pending.key + "101101001", certificate), pending)).Message);
            }
        }
    }
}
