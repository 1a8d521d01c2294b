/*
 * Runs a desktop connector that signs national-standard DPS XML and records per-operation
 * diagnostics. Main picks one of three modes: "--resident-test" and "--self-test" report success
 * through the exit code and write exceptions next to the given path, while any other arguments are
 * checked and handed to ResidentApplication. SelfTest makes a throwaway RSA certificate and runs
 * it through the link parser, the emission and cancellation self-tests, Core.Respond and
 * DpsSigner. It then confirms that production, DTD, foreign-origin and expired inputs are refused.
 * DpsSigner.Read enforces the DPS shape, and Sign re-reads, signs, and re-verifies the document.
 * EmissionDiagnostics keeps one Context per async flow, which Begin sets and the other helpers
 * update or write to a daily log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Security.Cryptography.Xml;
using System.Threading;
#pragma warning disable 649

namespace TalvoRa
{
    static class Program
    {
[STAThread]
        static int Main(string[] args)
        {
            // Resident-test mode counts as successful only if the run leaves a file at args[1];
            // any exception is written to a sibling ".error.txt" file and yields exit code 1.
            if (args.Length == 2 && args[0] == "--resident-test")
            {
                try
                {
                    new ResidentApplication(args[1]).Run(args);
                    return File.Exists(args[1]) ? 0 : 1;
                }
                catch (Exception error)
                {
                    File.WriteAllText(args[1] + ".error.txt", error.ToString());
                    return 1;
                }
            }
            // Any exception from SelfTest, including its own "accepted" checks, becomes exit code
            // 1 and an error file instead of a dialog.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                try
                {
                    SelfTest(args[1]);
                    return 0;
                }
                catch (Exception error)
                {
                    File.WriteAllText(args[1] + ".error.txt", error.ToString());
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Arguments are validated before the application is built, and a failure in either
                // step shows the same generic message telling the user to start the connection
                // from the Gestor.
                ResidentApplication.ValidateArguments(args);
                new ResidentApplication(null).Run(args);
                return 0;
            }
            catch (Exception)
            {
                MessageBox.Show("Não foi possível abrir este link. Inicie a conexão pelo Gestor.");
                return 1;
            }
        }

        static void SelfTest(string file)
        {
            // ThrowException stops Windows Forms from routing UI-thread exceptions to its own
            // handler, so they reach Main's catch and the exit code.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            const string prefix = "lmrnfse://certificate/";
            // A well-formed link is the prefix, a GUID, a slash and 64 characters; if Launch.Parse
            // throws here, the whole test fails.
            string challenge = prefix + Guid.NewGuid().ToString() + "/" + new string('a', 64);
            Launch.Parse(challenge);
            // Each of these must make Launch.Parse throw: a different scheme, an appended query, a
            // path-traversal segment, and a link that tries to carry the self-test flag.
            string[] hostile = { "https://evil.invalid/", challenge + "?url=https://evil.invalid",
                challenge + "/../file", "lmrnfse://certificate/--self-test/test" };
            foreach (string link in hostile)
            {
                bool rejected = false;
                try { Launch.Parse(link); }
                catch { rejected = true; }
                if (!rejected) throw new Exception("Unsafe launch accepted");
            }
            // A 2048-bit key is the smallest that Sign accepts.
            using (RSACng key = new RSACng(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=DRAREVIO TEST ONLY",
                    key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity runs from one minute ago to one day ahead, so Sign's NotBefore/NotAfter
                // check passes.
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    // expires starts at 900 past Core.Now(); the same object is later moved to
                    // Now() - 1 to test expiry.
                    Request parsed = new Request { version = 1, requestId = Guid.NewGuid().ToString(),
                        origin = Core.Origin, company = "TEST ONLY",
                        cnpj = "11222333000181", expires = Core.Now() + 900 };
                    parsed.message = "DRAREVIO Gestor NFSe - teste de assinatura v1\n" + parsed.origin + "\nEmpresa: " + parsed.cnpj +
                        "\nSolicitacao: " + parsed.requestId + "\nExpira: " + parsed.expires + "\nDesafio: " + new string('a', 64) +
                        "\nEste teste nao emite nota nem autoriza representacao fiscal.";
                    Window.TestCertificateLifetime(cert);
                    NationalEmission.SelfTest(cert);
                    NationalCancellation.SelfTest(cert, "homologation", false);
                    // Passing true includes the private components (D, P, Q and the CRT values) in
                    // the export.
                    RSAParameters parameters = key.ExportParameters(true);
                    // Base64url without padding: '=' is trimmed, '+' becomes '-' and '/' becomes
                    // '_'.
                    Func<byte[], string> b64 = b => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    File.WriteAllText(file + ".test-key.json", new JavaScriptSerializer().Serialize(new
                    {
                        kty = "RSA", n = b64(parameters.Modulus), e = b64(parameters.Exponent),
                        d = b64(parameters.D), p = b64(parameters.P), q = b64(parameters.Q),
                        dp = b64(parameters.DP), dq = b64(parameters.DQ),
                        qi = b64(parameters.InverseQ)
                    }));
                    // The response string is deserialized so the output file nests it as a JSON
                    // object rather than as an escaped string.
                    string response = Core.Respond(parsed, cert);
                    File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { parsed,
                        result = new JavaScriptSerializer().DeserializeObject(response) }));
                    // A minimal DPS: the Id is "DPS" followed by 42 '1' characters, matching
                    // Read's pattern, and tpAmb 2 matches the default homologation environment.
                    string xml = "<DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infDPS Id=\"DPS" +
                        new string('1', 42) + "\"><tpAmb>2</tpAmb></infDPS></DPS>";
                    string signed = DpsSigner.Sign(DpsSigner.Read(xml), cert);
                    File.WriteAllText(file + ".signed.xml", signed);
                    bool rejectedProduction = false;
                    // tpAmb 1 under the default "homologation" environment must be refused by
                    // Read.
                    try { DpsSigner.Read(xml.Replace("<tpAmb>2", "<tpAmb>1")); }
                    catch { rejectedProduction = true; }
                    if (!rejectedProduction) throw new Exception("Production accepted");
                    bool rejectedDtd = false;
                    // A prepended DOCTYPE must fail because the reader prohibits DTD processing.
                    try { DpsSigner.Read("<!DOCTYPE DPS [<!ENTITY a SYSTEM 'file:///c:/Windows/win.ini'>]>" + xml); }
                    catch { rejectedDtd = true; }
                    if (!rejectedDtd) throw new Exception("DTD accepted");
                    // Only one field is broken per check: origin is restored before expires is
                    // changed, so each rejection has a single cause.
                    parsed.origin = "https://invalid.example";
                    bool rejectedOrigin = false;
                    try { Core.Validate(parsed); }
                    catch { rejectedOrigin = true; }
                    if (!rejectedOrigin) throw new Exception("Foreign origin accepted");
                    parsed.origin = Core.Origin;
                    parsed.expires = Core.Now() - 1;
                    bool rejectedExpired = false;
                    try { Core.Validate(parsed); }
                    catch { rejectedExpired = true; }
                    if (!rejectedExpired) throw new Exception("Expired challenge accepted");
                }
            }
        }
    }

    public static class DpsSigner
    {
        /// <summary>
        /// Both the DPS root and infDPS must be in this namespace, or Read refuses the document.
        /// </summary>
        const string Ns = "http://www.sped.fazenda.gov.br/nfse";

        /// <summary>
        /// Returns a new document only if every check passes: size, no DTD, a DPS root, no existing
        /// Signature, exactly one infDPS directly under the root, a valid Id, a single Id-bearing
        /// element, and a tpAmb that matches the environment.
        /// </summary>
        public static XmlDocument Read(string xml, string environment = "homologation")
        {
            // String length is checked before parsing, and the reader caps characters at the same
            // 1048576.
            if (xml.Length > 1048576) throw new Exception("XML excede 1 MB.");
            // Both the document and the reader have a null resolver, so external references are
            // not fetched; whitespace is kept so the signed content matches the text as given.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 1048576 })) doc.Load(reader);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.LocalName != "DPS" || root.NamespaceURI != Ns)
                throw new Exception("Selecione um XML DPS do padrão nacional.");
            if (doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Count != 0)
                throw new Exception("O XML já contém assinatura.");
            XmlNodeList infs = doc.GetElementsByTagName("infDPS", Ns);
            // GetElementsByTagName searches the whole tree, so a second infDPS nested anywhere
            // also fails this check.
            if (infs.Count != 1 || infs[0].ParentNode != root) throw new Exception("Estrutura infDPS inválida.");
            XmlElement inf = (XmlElement)infs[0];
            string id = inf.GetAttribute("Id");
            if (!Regex.IsMatch(id, "^DPS[A-Z0-9]{42}$")) throw new Exception("Identificador DPS inválido.");
            // Id, ID and id on any element are all counted, and infDPS is one of them, so a total
            // of exactly one leaves the "#Id" reference a single possible target; an extra <x
            // id="a"/> makes the count 2.
            XmlNodeList ids = doc.SelectNodes("//*[@Id or @ID or @id]");
            if (ids.Count != 1) throw new Exception("XML com identificadores ambíguos.");
            var ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("n", Ns);
            XmlNodeList tpAmb = inf.SelectNodes("n:tpAmb", ns);
            // Only "production" (needs tpAmb 1) and "homologation" (needs tpAmb 2) are accepted,
            // with exactly one tpAmb directly under infDPS; an environment of "test" fails even
            // with tpAmb 2.
            if (tpAmb.Count != 1 || tpAmb[0].InnerText != (environment == "production" ? "1" : "2")
                || (environment != "production" && environment != "homologation")) throw new Exception("Ambiente da DPS divergente ou inválido.");
            // The declaration's encoding is set to utf-8 because the document is later emitted as
            // an OuterXml string.
            if (doc.FirstChild is XmlDeclaration) ((XmlDeclaration)doc.FirstChild).Encoding = "utf-8";
            return doc;
        }

        public static string Summary(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("n", Ns);
            // Any missing path is shown as "não informado" instead of failing.
            Func<string, string> text = p => { var n = doc.SelectSingleNode(p, ns); return n == null ? "não informado" : n.InnerText; };
            return "HOMOLOGAÇÃO — sem envio ao governo\n" +
                "Prestador: " + text("/n:DPS/n:infDPS/n:prest/n:CNPJ") + "\n" +
                "Competência: " + text("/n:DPS/n:infDPS/n:dCompet") + "\n" +
                "Valor: " + text("/n:DPS/n:infDPS/n:valores/n:vServPrest/n:vServ") + "\n\n" +
                "Perfil: XMLDSig RSA-SHA256 / C14N 1.0. A aceitação fiscal ainda precisa ser homologada.";
        }

        /// <summary>
        /// national selects the RSA-SHA1/SHA-1 profile; otherwise RSA-SHA256/SHA-256 is used, and
        /// C14N 1.0 is used either way.
        /// </summary>
        public static string Sign(XmlDocument doc, X509Certificate2 cert, bool national = false, string environment = "homologation")
        {
            // Re-reading the caller's XML reapplies every Read check to a fresh document, so the
            // caller's XmlDocument is not changed by the signature.
            doc = Read(doc.OuterXml, environment);
            // Both bounds are compared in UTC, so a certificate not yet valid is refused just like
            // an expired one.
            if (cert.NotAfter.ToUniversalTime() <= DateTime.UtcNow || cert.NotBefore.ToUniversalTime() > DateTime.UtcNow)
                throw new Exception("Certificado fora da validade.");
            using (RSA key = cert.GetRSAPrivateKey())
            {
                // A missing RSA private key or a key under 2048 bits is refused with the same
                // message.
                if (key == null || key.KeySize < 2048) throw new Exception("Certificado RSA com chave privada não disponível.");
                SignedXml signed = new SignedXml(doc);
                signed.SigningKey = key;
                signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signed.SignedInfo.SignatureMethod = national ? SignedXml.XmlDsigRSASHA1Url : SignedXml.XmlDsigRSASHA256Url;
                XmlElement infDps = (XmlElement)doc.GetElementsByTagName("infDPS", Ns)[0];
                // The reference targets infDPS by its Id, which Read has shown to be the
                // document's only Id-bearing element.
                Reference reference = new Reference("#" + infDps.GetAttribute("Id"));
                reference.DigestMethod = national ? SignedXml.XmlDsigSHA1Url : SignedXml.XmlDsigSHA256Url;
                // The enveloped transform leaves the Signature out of the digest, since it is
                // appended inside the DPS root that contains infDPS.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signed.AddReference(reference);
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
                signed.ComputeSignature();
                // The Signature is appended as the last child of the DPS root, after infDPS.
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));

                // A separate SignedXml reloads the appended Signature; passing true checks the
                // signature only, so a self-signed certificate with no chain still passes.
                SignedXml verifier = new SignedXml(doc);
                verifier.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0]);
                if (!verifier.CheckSignature(cert, true)) throw new Exception("Falha na conferência da assinatura XML.");
                return doc.OuterXml;
            }
        }
    }

    internal static class EmissionDiagnostics
    {
        /// <summary>
        /// Id is a random GUID in 32-hex form, and Http "none" with an empty Api means no reply has
        /// been recorded yet.
        /// </summary>
        internal sealed class Context
        {
            public string Id = Guid.NewGuid().ToString("N"), Stage = "inicio", Http = "none", Api = "", File,
                EventFile, EventHash, Transforms = "[]", EventCapture = "none";
        }
        /// <summary>
        /// AsyncLocal gives each async flow its own Context, and every helper does nothing until
        /// Begin has set one.
        /// </summary>
        static readonly AsyncLocal<Context> current = new AsyncLocal<Context>();
        internal static Context Begin() { Context c = new Context(); current.Value = c; return c; }
        internal static void Stage(string stage) { if (current.Value != null) current.Value.Stage = stage; }
        /// <summary>
        /// Clears the previous reply state, then sets the stage from the URL and whether there is a
        /// body: "/eventos" with a body is enviar-cancelamento; any other body is enviar-dps; a GET
        /// to "/dps/" is consultar-dps, "/nfse/" is obter-xml, and anything else is obter-danfse.
        /// </summary>
        internal static void Request(string url, string body)
        {
            if (current.Value == null) return;
            current.Value.Http = "none"; current.Value.Api = "";
            Stage(url.IndexOf("/eventos", StringComparison.Ordinal) >= 0
                ? (body == null ? "consultar-cancelamento" : "enviar-cancelamento")
                : (body != null ? "enviar-dps" : url.IndexOf("/dps/", StringComparison.Ordinal) >= 0 ? "consultar-dps"
                    : url.IndexOf("/nfse/", StringComparison.Ordinal) >= 0 ? "obter-xml" : "obter-danfse"));
        }
        internal static void Http(int status) { if (current.Value != null) current.Value.Http = status.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Turns control characters into spaces, then replaces URLs, runs of 40 or more base64-like
        /// characters, and 11 or more digits with optional separators with "[omitido]" (for example
        /// "11.222.333/0001-81"), and cuts the result to 600 characters.
        /// </summary>
        internal static string SafeText(string value)
        {
            value = Regex.Replace(value ?? "", @"[\x00-\x1f\x7f]", " ");
            value = Regex.Replace(value, @"https?://[^\s]+|[A-Za-z0-9+/=_-]{40,}|\b(?:\d[. /-]?){11,}\b", "[omitido]");
            return value.Substring(0, Math.Min(600, value.Length));
        }
        /// <summary>
        /// Failure logs an exception message only when it matches one of these strings exactly; any
        /// other message is left out of the log.
        /// </summary>
        static readonly string[] safeReasons = { "Assinatura da NFS-e inválida.", "Certificado RSA não disponível.", "Certificado da assinatura fiscal ausente.", "Chave de acesso inválida.",
            "Consulta retornou chave inválida.", "Conteúdo da solicitação divergente.", "DTD accepted", "Empresa ou DPS diferente da solicitação.", "Expansion limit bypassed", "Identificadores XML ambíguos.",
            "NFS-e localizada, mas o XML ainda não foi recuperado.", "O autorizador não retornou o XML da NFS-e.", "Query-only operation sent a DPS", "Referência de assinatura fiscal inválida.", "Rejection handling failed",
            "Retorno excede o limite permitido.", "Retorno não corresponde à DPS.", "Solicitação vencida ou inválida.", "Transformação de assinatura não permitida.", "Wrong POST endpoint", "Wrong national signature profile",
            "XML compactado excede o limite.", "XML expandido excede o limite.", "Ambiguous query retried transmission", "Evento diferente do cancelamento solicitado.",
            "Nota, autor ou ambiente diferente do pedido.", "Motivo inválido.", "Referência de assinatura inválida.", "Transformação não permitida.", "Assinatura fiscal do evento inválida.",
            "Retorno sem evento único de cancelamento." };
        /// <summary>
        /// Reads the reply as UTF-8 JSON and collects string Codigo/Descricao/Complemento values,
        /// in either case, from each entry of "erros". It stops after the entry that brings the
        /// count to six or more, and any parse error or null body yields "".
        /// </summary>
        internal static string ApiError(NationalReply reply)
        {
            try
            {
                var result = new List<string>();
                object raw;
                var parsed = NationalEmission.Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reply.Bytes));
                if (parsed != null && parsed.TryGetValue("erros", out raw)
                    && raw is System.Collections.IEnumerable erros)
                    foreach (object item in erros)
                    {
                        var fields = item as Dictionary<string, object>;
                        if (fields == null) continue;
                        foreach (string key in new[] { "Codigo", "Descricao", "Complemento", "codigo", "descricao", "complemento" })
                        {
                            object value;
                            if (fields.TryGetValue(key, out value) && value is string) result.Add(SafeText((string)value));
                        }
                        if (result.Count >= 6) break;
                    }
                return SafeText(string.Join(" — ", result.ToArray()));
            }
            catch { return ""; }
        }
        internal static void Response(NationalReply reply) { if (current.Value != null) current.Value.Api = ApiError(reply); }
        /// <summary>
        /// Builds a message from the stage, HTTP status, API detail and caller detail; with an
        /// active context it also writes a log line and appends its id, then cuts the result to
        /// 1000 characters.
        /// </summary>
        internal static string Result(string stage, NationalReply reply, string detail)
        {
            string api = ApiError(reply);
            string message = stage + " — HTTP " + reply.Status + ". " + (api == "" ? "Resposta sem detalhe de erro estruturado. " : api + ". ") + detail;
            if (current.Value != null) message += Failure(current.Value, null);
            return message.Substring(0, Math.Min(1000, message.Length));
        }
        internal static string ContextMessage(Context c) { return "Etapa: " + c.Stage + "; HTTP " + c.Http + ". " + c.Api; }
        /// <summary>
        /// Records at most 16 Reference transform URIs, then "[limit]"; only w3.org URIs of up to
        /// 256 characters are kept verbatim, and the list is stored as a JSON array.
        /// </summary>
        internal static void SignatureTransforms(XmlElement signature, XmlNamespaceManager ns)
        {
            if (current.Value == null) return;
            var values = new List<string>();
            foreach (XmlElement transform in signature.SelectNodes("ds:SignedInfo/ds:Reference/ds:Transforms/ds:Transform", ns))
            {
                if (values.Count >= 16) { values.Add("[limit]"); break; }
                string value = transform.GetAttribute("Algorithm");
                if (value.Length <= 256 && Regex.IsMatch(value, @"\Ahttps?://www\.w3\.org/[A-Za-z0-9/#_.-]+\z")) values.Add(value);
                else values.Add("[nonstandard-or-invalid]");
            }
            current.Value.Transforms = new JavaScriptSerializer().Serialize(values);
        }
        /// <summary>
        /// Saves the raw cancellation reply as a BOM-less UTF-8 file named after the context id.
        /// Input that is null or over 1048576 characters is recorded as size-limit and not saved.
        /// </summary>
        internal static void CaptureCancellationEvent(string xml)
        {
            Context c = current.Value; if (c == null) return;
            try
            {
                if (xml == null || xml.Length > 1048576) { c.EventCapture = "size-limit"; return; }
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAREVIO Conector", "logs");
                Directory.CreateDirectory(folder);
                string name = "cancelamento-retorno-" + c.Id + ".xml";
                // The throwing encoder turns malformed surrogates into an exception, which is
                // recorded as write-failed.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(xml);
                // CreateNew throws if the file already exists, so a second capture in the same
                // context is recorded as write-failed and the first file is kept.
                using (FileStream stream = new FileStream(Path.Combine(folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes, 0, bytes.Length);
                c.EventFile = name; c.EventHash = NationalEmission.Hash(xml); c.EventCapture = "saved";
            }
            catch { c.EventCapture = "write-failed"; }
        }
        /// <summary>
        /// Appends one line to a log file named by the UTC date and returns a suffix with the
        /// context id; if anything throws, it returns a fixed notice instead.
        /// </summary>
        internal static string Failure(Context c, Exception error)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAREVIO Conector", "logs");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "diagnostico-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
                var line = new StringBuilder().Append(DateTime.UtcNow.ToString("o")).Append(" id=").Append(c.Id)
                    .Append(" stage=").Append(c.Stage).Append(" http=").Append(c.Http).Append(" connector=").Append(Product.Version()).Append(" transforms=")
                    .Append(c.Transforms)
                    .Append(" api=").Append(new JavaScriptSerializer().Serialize(c.Api));
                // Walks at most five exceptions down the InnerException chain, logging the type,
                // HRESULT, an allowlisted reason, and any WebException status.
                for (int i = 0; error != null && i < 5; i++, error = error.InnerException)
                {
                    line.Append(" exception=").Append(error.GetType().FullName).Append(" hresult=").Append(error.HResult.ToString("X8"));
                    if (Array.IndexOf(safeReasons, error.Message) >= 0) line.Append(" reason=").Append(error.Message);
                    WebException web = error as WebException;
                    if (web != null) line.Append(" webStatus=").Append(web.Status);
                }
                line.Append(" eventCapture=").Append(c.EventCapture);
                if (c.EventFile != null) line.Append(" eventFile=").Append(c.EventFile).Append(" eventSha256=").Append(c.EventHash);
                File.AppendAllText(file, line.AppendLine().ToString(), Encoding.UTF8);
                c.File = file; return " Diagnostico: " + c.Id + ".";
            }
            catch { return " Nao foi possivel gravar o diagnostico local."; }
        }
    }

    public class EmissionRequest
    {
        public int version;
        public string requestId, origin, company, cnpj, xml, dpsId, challenge, state, customer, competence, environment;
        public long expires;
        public decimal value;
    }
    /// <summary>
    /// Status is the HTTP code and Bytes the raw body, which ApiError decodes as UTF-8.
    /// </summary>
    public class NationalReply { public int Status; public byte[] Bytes; }
    public class EmissionResult
    {
        /// <summary>
        /// A result starts as "unknown" with empty XML, PDF and message.
        /// </summary>
        public string status = "unknown", xml = "", pdf = "", message = "";
    }
}
