/*
 * Issues and retrieves national service invoices (NFS-e) over HTTPS using a client certificate.
 * Validate checks that a request matches its launch and its DPS XML before anything is sent.
 * Execute first queries the DPS: a 200 fetches the existing invoice, a 404 with canSend signs,
 * compresses and posts the DPS, and any other outcome returns an unconfirmed result without
 * resending. Invoice decompresses the returned XML, verifies its fiscal signature, environment and
 * access key, then tries to attach the DANFSe PDF. All HTTP goes through Call, which the static
 * testTransport delegate can replace, as SelfTest does before resetting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace TalvoRa
{
    public static class NationalEmission
    {
        /// <summary>
        /// Default endpoints for the restricted test environment; SefinFor and DanfseFor switch to
        /// the production ones only when the environment is "production".
        /// </summary>
        private const string Sefin = "https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional";
        private const string Danfse = "https://adn.producaorestrita.nfse.gov.br/danfse/";
        /// <summary>
        /// When set, Call hands each request to this delegate instead of the network but still logs
        /// the status and reply; it is static, so it affects every caller until cleared.
        /// </summary>
        internal static Func<string, string, X509Certificate2, Task<NationalReply>> testTransport;
        /// <summary>
        /// A new serializer per call, with a JSON length cap of 4,500,000 characters and a nesting
        /// limit of 32.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4500000, RecursionLimit = 32 }; }
        /// <summary>
        /// A null environment defaults to homologation; any value other than the two names throws,
        /// so every helper built on this rejects unknown environments.
        /// </summary>
        internal static string EnvironmentOf(EmissionRequest r)
        {
            string v = r.environment ?? "homologation";
            if (v != "homologation" && v != "production") throw new Exception("Ambiente inválido.");
            return v;
        }
        internal static string SefinFor(EmissionRequest r) { return EnvironmentOf(r) == "production" ? "https://sefin.nfse.gov.br/SefinNacional" : Sefin; }
        internal static string DanfseFor(EmissionRequest r) { return EnvironmentOf(r) == "production" ? "https://adn.nfse.gov.br/danfse/" : Danfse; }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters long; Validate uses it for the
        /// XML and the launch token when rebuilding the challenge.
        /// </summary>
        public static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Signs the message text with the certificate's RSA private key (SHA-256, PKCS#1 v1.5) and
        /// returns an anonymous object with the request id and the Base64 DER certificate and
        /// signature. A missing key or one under 2048 bits throws.
        /// </summary>
        public static object Proof(string id, string message, X509Certificate2 cert)
        {
            using (RSA key = cert.GetRSAPrivateKey()) { if (key == null || key.KeySize < 2048) throw new Exception("Certificado RSA não disponível."); return new { type = 1, requestId = id, certificateDer = Convert.ToBase64String(cert.RawData), signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }; }
        }
        /// <summary>
        /// The version must match the environment (2 for production, 1 otherwise), requestId must
        /// equal the launch Id, and expires must lie within the next 16 minutes: if Core.Now()
        /// returns 1000, only 1001 through 1960 pass. The DPS is then parsed and its Id and
        /// provider CNPJ compared with the request.
        /// </summary>
        public static void Validate(EmissionRequest r, Launch launch)
        {
            if (r == null || r.version != (EnvironmentOf(r) == "production" ? 2 : 1) || r.origin != "https://gestor.vendor.example" || r.requestId != launch.Id || r.expires <= Core.Now() || r.expires > Core.Now() + 16 * 60)
                throw new Exception("Solicitação vencida ou inválida.");
            XmlDocument dps = DpsSigner.Read(r.xml, EnvironmentOf(r));
            XmlNamespaceManager ns = new XmlNamespaceManager(dps.NameTable); ns.AddNamespace("n", "http://www.sped.fazenda.gov.br/nfse");
            XmlElement inf = (XmlElement)dps.SelectSingleNode("/n:DPS/n:infDPS", ns); if (inf.GetAttribute("Id") != r.dpsId || dps.SelectSingleNode("/n:DPS/n:infDPS/n:prest/n:CNPJ", ns).InnerText != r.cnpj) throw new Exception("Empresa ou DPS diferente da solicitação.");
            // The challenge joins the environment label, ids, XML hash, expiry and token hash with
            // newlines; changing any field, even one character of the XML or token, makes the
            // exact comparison below fail.
            string expected = "DRAREVIO NFS-e " + (EnvironmentOf(r) == "production" ? "production v2" : "homologacao v1") + "\n" + r.requestId + "\n" + r.dpsId + "\n" + Hash(r.xml) + "\n" + r.expires + "\n" + Hash(launch.Token);
            if (expected != r.challenge) throw new Exception("Conteúdo da solicitação divergente.");
        }
        /// <summary>
        /// Copies the stream in 8 KB chunks and throws as soon as the running total would pass
        /// limit, so an oversized reply is never fully buffered.
        /// </summary>
        static async Task<byte[]> Read(Stream input, int limit)
        {
            using (MemoryStream memory = new MemoryStream()) { byte[] buffer = new byte[8192]; int count; while ((count = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) { if (memory.Length + count > limit) throw new Exception("Retorno excede o limite permitido."); memory.Write(buffer, 0, count); } return memory.ToArray(); }
        }
        /// <summary>
        /// Sends a GET when body is null and a JSON POST otherwise, presenting the certificate for
        /// TLS client authentication, with redirects off, 45-second operation timeouts and a
        /// 60-second overall budget. HTTP error statuses come back as a reply with their code; only
        /// failures without a response propagate.
        /// </summary>
        internal static async Task<NationalReply> Call(string url, string body, X509Certificate2 cert)
        {
            EmissionDiagnostics.Request(url, body);
            if (testTransport != null) { NationalReply simulated = await testTransport(url, body, cert); EmissionDiagnostics.Http(simulated.Status); EmissionDiagnostics.Response(simulated); return simulated; }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.Method = body == null ? "GET" : "POST"; req.Accept = "application/json, application/pdf"; req.AllowAutoRedirect = false; req.ClientCertificates.Add(cert); req.Timeout = 45000; req.ReadWriteTimeout = 45000;
            // The timer aborts the request after 60 seconds; disposing it when the block ends
            // cancels the pending abort.
            using (Timer budget = new Timer(delegate(object s) { req.Abort(); }, null, 60000, Timeout.Infinite))
            {
                if (body != null) { byte[] data = Encoding.UTF8.GetBytes(body); req.ContentType = "application/json"; req.ContentLength = data.Length; using (Stream os = await req.GetRequestStreamAsync()) await os.WriteAsync(data, 0, data.Length); }
                HttpWebResponse response;
                // Statuses such as 404 or 503 arrive as a WebException; unwrapping its response
                // lets Execute branch on Status instead of on exceptions.
                try { response = (HttpWebResponse)await req.GetResponseAsync(); }
                catch (WebException error) { response = error.Response as HttpWebResponse; if (response == null) throw; }
                EmissionDiagnostics.Http((int)response.StatusCode);
                // The body is read with a 3,145,728-byte (3 MiB) cap, and the response is disposed
                // after reading.
                using (response)
                using (Stream stream = response.GetResponseStream()) { NationalReply result = new NationalReply { Status = (int)response.StatusCode }; result.Bytes = await Read(stream, 3145728); EmissionDiagnostics.Response(result); return result; }
            }
        }
        /// <summary>
        /// Parses the reply bytes as UTF-8 JSON into a dictionary; malformed JSON throws from the
        /// serializer.
        /// </summary>
        private static Dictionary<string, object> Decode(NationalReply reply) { EmissionDiagnostics.Stage("decodificar-json"); return Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reply.Bytes)); }
        /// <summary>
        /// Returns the value only when it is a string; a null dictionary, missing key or non-string
        /// value yields an empty string, which callers treat as absent.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value is string ? (string)value : ""; }
        /// <summary>
        /// Reverses Compress: Base64 decode, then gunzip. Compressed input over 2 MiB is refused
        /// and decompression stops with an error once output would exceed 1 MiB, so a small payload
        /// cannot expand without bound; SelfTest checks this with 1,048,577 characters.
        /// </summary>
        public static string Decompress(string b64)
        {
            EmissionDiagnostics.Stage("descompactar-xml");
            byte[] raw = Convert.FromBase64String(b64); const int limit = 1048576; if (raw.Length > 2097152) throw new Exception("XML compactado excede o limite.");
            using (MemoryStream input = new MemoryStream(raw))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int count;
                while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > limit) throw new Exception("XML expandido excede o limite."); output.Write(buffer, 0, count); }
                // The second constructor argument makes invalid UTF-8 sequences throw instead of
                // becoming replacement characters.
                return new UTF8Encoding(false, true).GetString(output.ToArray());
            }
        }
        /// <summary>
        /// The gzip stream leaves the memory stream open and is disposed first, so its footer is
        /// written before ToArray reads the bytes.
        /// </summary>
        internal static string Compress(string xml)
        {
            using (MemoryStream output = new MemoryStream()) { using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true)) { byte[] raw = Encoding.UTF8.GetBytes(xml); gzip.Write(raw, 0, raw.Length); } return Convert.ToBase64String(output.ToArray()); }
        }
        /// <summary>
        /// Parses the returned NFS-e with DTDs prohibited, no resolver and at most 1,048,576
        /// characters, then requires exactly one nested infDPS whose Id equals dpsId. Each Id must
        /// be unique and no ID or id attribute may appear, so the signature reference cannot
        /// resolve to a different element.
        /// </summary>
        private static void CheckFiscalSignature(string xml, string dpsId)
        {
            EmissionDiagnostics.Stage("validar-assinatura-xml");
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 }))
                doc.Load(reader);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("n", "http://www.sped.fazenda.gov.br/nfse"); ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement inf = doc.SelectSingleNode("/n:NFSe/n:infNFSe", ns) as XmlElement; XmlElement sig = doc.SelectSingleNode("/n:NFSe/ds:Signature", ns) as XmlElement;
            if (inf == null || sig == null || doc.SelectNodes("/n:NFSe/n:infNFSe/n:DPS/n:infDPS", ns).Count != 1 || ((XmlElement)doc.SelectSingleNode("/n:NFSe/n:infNFSe/n:DPS/n:infDPS", ns)).GetAttribute("Id") != dpsId) throw new Exception("Retorno não corresponde à DPS.");
            HashSet<string> ids = new HashSet<string>(); foreach (XmlElement e in doc.SelectNodes("//*[@Id or @ID or @id]")) if (e.HasAttribute("ID") || e.HasAttribute("id") || !ids.Add(e.GetAttribute("Id"))) throw new Exception("Identificadores XML ambíguos.");
            EmissionDiagnostics.SignatureTransforms(sig, ns);
            // Exactly one reference is allowed and it must point at infNFSe's own Id, so the
            // signature covers the invoice body itself.
            SignedXml sxml = new SignedXml(doc) { Resolver = null }; sxml.LoadXml(sig); if (sxml.SignedInfo.References.Count != 1 || ((Reference)sxml.SignedInfo.References[0]).Uri != "#" + inf.GetAttribute("Id")) throw new Exception("Referência de assinatura fiscal inválida.");
            // Only the enveloped-signature transform and the two listed canonicalizations are
            // accepted; any other transform throws before verification.
            foreach (Transform t in ((Reference)sxml.SignedInfo.References[0]).TransformChain) if (t.Algorithm != "http://www.w3.org/2000/09/xmldsig#enveloped-signature" && t.Algorithm != "http://www.w3.org/TR/2001/REC-xml-c14n-20010315" && t.Algorithm != "http://www.w3.org/2001/10/xml-exc-c14n#WithComments") throw new Exception("Transformação de assinatura não permitida.");
            XmlNode certNode = sig.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns); if (certNode == null) throw new Exception("Certificado da assinatura fiscal ausente.");
            // Passing false checks the signature against the embedded certificate and that
            // certificate's chain to a trusted root.
            using (X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certNode.InnerText))) if (!sxml.CheckSignature(cert, false)) throw new Exception("Assinatura da NFS-e inválida.");
        }
        /// <summary>
        /// Turns a success reply into an authorized result: the gzipped XML must be present, pass
        /// CheckFiscalSignature, and carry tpAmb 1 for production or 2 otherwise.
        /// </summary>
        static async Task<EmissionResult> Invoice(NationalReply reply, EmissionRequest request, X509Certificate2 cert)
        {
            Dictionary<string, object> d = Decode(reply); string b64 = Text(d, "nfseXmlGZipB64"); if (b64 == "") throw new Exception("O autorizador não retornou o XML da NFS-e.");
            string xml = Decompress(b64); CheckFiscalSignature(xml, request.dpsId); XmlDocument doc = new XmlDocument(); doc.XmlResolver = null; doc.LoadXml(xml); XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("n", "http://www.sped.fazenda.gov.br/nfse"); XmlNode env = doc.SelectSingleNode("/n:NFSe/n:infNFSe/n:DPS/n:infDPS/n:tpAmb", ns); if (env == null || env.InnerText != (EnvironmentOf(request) == "production" ? "1" : "2")) throw new Exception("Ambiente do retorno divergente.");
            EmissionResult res = new EmissionResult { status = "authorized", xml = xml, message = EnvironmentOf(request) == "production" ? "NFS-e de produção recebida. Com validade fiscal." : "NFS-e de homologação recebida. Sem validade fiscal." };
            // Drops the first three characters of the infNFSe Id; what remains must be exactly 50
            // digits, so a 53-character Id of three letters followed by 50 digits passes.
            string key = ((XmlElement)doc.GetElementsByTagName("infNFSe", "http://www.sped.fazenda.gov.br/nfse")[0]).GetAttribute("Id").Substring(3); if (!Regex.IsMatch(key, "^[0-9]{50}$")) throw new Exception("Chave de acesso inválida.");
            // The PDF is optional: it is attached only on status 200, at most 2 MiB and starting
            // with %PDF-; any other status, size or content, or any exception, only appends a
            // note, so the authorized result is still returned.
            try { NationalReply danfse = await Call(DanfseFor(request) + key, null, cert); if (danfse.Status == 200 && danfse.Bytes.Length <= 2097152 && Encoding.ASCII.GetString(danfse.Bytes, 0, Math.Min(5, danfse.Bytes.Length)) == "%PDF-") res.pdf = Convert.ToBase64String(danfse.Bytes); else res.message += " DANFSe ainda indisponível."; } catch { res.message += " DANFSe ainda indisponível."; }
            return res;
        }
        /// <summary>
        /// A DPS already found with 200 is fetched by its access key instead of being resent; only
        /// a 404 with canSend leads to signing and posting. Any other status, or canSend false,
        /// returns only a message, leaving status at its default, which SelfTest expects to be
        /// unknown.
        /// </summary>
        public static async Task<EmissionResult> Execute(EmissionRequest request, X509Certificate2 cert, bool canSend)
        {
            NationalReply query = await Call(SefinFor(request) + "/dps/" + request.dpsId, null, cert);
            if (query.Status == 200)
            {
                string chave = Text(Decode(query), "chaveAcesso");
                if (!Regex.IsMatch(chave, "^[0-9]{50}$")) throw new Exception("Consulta retornou chave inválida.");
                NationalReply nfse = await Call(SefinFor(request) + "/nfse/" + chave, null, cert);
                // The invoice exists but its XML could not be fetched; the message tells the user
                // to query again rather than resend.
                if (nfse.Status != 200) return new EmissionResult { message = EmissionDiagnostics.Result("Consulta do XML da NFS-e", nfse, "NFS-e localizada; consulte novamente a mesma DPS, sem reenviar.") };
                return await Invoice(nfse, request, cert);
            }
            if (query.Status != 404 || !canSend) return new EmissionResult { message = EmissionDiagnostics.Result("Consulta da DPS", query, "DPS sem resultado confirmado. Consulte novamente pelo Gestor. Nenhum reenvio foi realizado.") };
            EmissionDiagnostics.Stage("assinar-dps");
            // Re-reads the request XML for the environment and signs it with the certificate
            // before it is gzipped into the JSON body.
            string dpsXml = DpsSigner.Sign(DpsSigner.Read(request.xml, EnvironmentOf(request)), cert, true, EnvironmentOf(request));
            NationalReply send = await Call(SefinFor(request) + "/nfse", Json().Serialize(new { dpsXmlGZipB64 = Compress(dpsXml) }), cert);
            // Both 200 and 201 count as authorized and go through the same checks as a queried
            // invoice.
            if (send.Status == 200 || send.Status == 201) return await Invoice(send, request, cert);
            // A 400 counts as a rejection only if the JSON has a non-null erros entry; otherwise
            // it falls through to the unconfirmed result below.
            if (send.Status == 400) { Dictionary<string, object> d = Decode(send); object e; if (d != null && d.TryGetValue("erros", out e) && e != null) return new EmissionResult { status = "rejected", message = EmissionDiagnostics.Result("Envio da DPS", send, "DPS rejeitada pelo autorizador. Revise o motivo antes de corrigir.") }; }
            return new EmissionResult { message = EmissionDiagnostics.Result("Envio da DPS", send, "Retorno não confirmado. Consulte a mesma DPS antes de qualquer nova tentativa.") };
        }
        /// <summary>
        /// Runs Execute offline against fake transports: a 404 with canSend false must not post;
        /// with canSend true it must post once and map the 400 errors reply to rejected; 503 and
        /// 401 queries must stay unknown. It also checks diagnostic redaction, the expansion limit
        /// and DTD refusal, and the finally block clears testTransport.
        /// </summary>
        internal static void SelfTest(X509Certificate2 cert)
        {
            string dpsId = "DPS" + new string('1', 42); EmissionRequest request = new EmissionRequest { dpsId = dpsId, xml = "<DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infDPS Id=\"" + dpsId + "\"><tpAmb>2</tpAmb></infDPS></DPS>" };
            // The delegate captures these counters, so the checks below can count queries and
            // posts across successive Execute runs.
            int posts = 0, gets = 0; testTransport = delegate(string url, string body, X509Certificate2 c)
            {
                if (body == null) { gets++; return Task.FromResult(new NationalReply { Status = 404, Bytes = Encoding.UTF8.GetBytes("{}") }); }
                posts++;
                if (url != "https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional/nfse") throw new Exception("Wrong POST endpoint");
                Dictionary<string, object> d = Json().Deserialize<Dictionary<string, object>>(body); string xml = Decompress((string)d["dpsXmlGZipB64"]);
                if (!xml.Contains("http://www.w3.org/2000/09/xmldsig#rsa-sha1")) throw new Exception("Wrong national signature profile");
                return Task.FromResult(new NationalReply { Status = 400, Bytes = Encoding.UTF8.GetBytes("{\"erros\":[{\"Codigo\":\"TEST_ONLY\",\"Descricao\":\"Offline rejection\"}]}") });
            };
            try
            {
                EmissionResult first = Execute(request, cert, false).GetAwaiter().GetResult();
                if (first.status != "unknown" || !first.message.Contains("HTTP 404") || posts != 0 || gets != 1) throw new Exception("Query-only operation sent a DPS");
                EmissionResult rejected = Execute(request, cert, true).GetAwaiter().GetResult();
                if (rejected.status != "rejected" || posts != 1 || gets != 2) throw new Exception("Rejection handling failed");
                // posts must still be 1 after this run, showing that a 503 on the query never
                // leads to a send.
                testTransport = delegate(string url, string body, X509Certificate2 c) { return Task.FromResult(new NationalReply { Status = 503, Bytes = Encoding.UTF8.GetBytes("{}") }); };
                EmissionResult ambiguous = Execute(request, cert, true).GetAwaiter().GetResult();
                if (ambiguous.status != "unknown" || !ambiguous.message.Contains("HTTP 503") || posts != 1) throw new Exception("Ambiguous query retried transmission");
                testTransport = delegate(string url, string body, X509Certificate2 c) { if (body != null) throw new Exception("Unauthorized query sent a DPS"); return Task.FromResult(new NationalReply { Status = 401, Bytes = Encoding.UTF8.GetBytes("{}") }); };
                EmissionResult denied = Execute(request, cert, true).GetAwaiter().GetResult();
                if (denied.status != "unknown" || !denied.message.Contains("HTTP 401")) throw new Exception("Missing HTTP diagnosis");
                if (EmissionDiagnostics.SafeText("secret 11222333000181 https://example.invalid/?token=secret").Contains("11222333000181")) throw new Exception("Diagnostic redaction failed");
                bool rejectedExpansion = false; try { Decompress(Compress(new string('a', 1048577))); } catch { rejectedExpansion = true; } if (!rejectedExpansion) throw new Exception("Expansion limit bypassed");
                // The DOCTYPE must make CheckFiscalSignature throw during parsing, since
                // DtdProcessing.Prohibit refuses any document type declaration.
                bool dtd = false; try { CheckFiscalSignature("<!DOCTYPE a [<!ENTITY b SYSTEM 'file:///c:/Windows/win.ini'>]><a/>", dpsId); } catch { dtd = true; } if (!dtd) throw new Exception("DTD accepted");
            }
            finally { testTransport = null; }
        }
    }
}
