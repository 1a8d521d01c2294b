// Stand-in for the servers that the connector talks to and that can't be had here, in one program
// on 127.0.0.1:443 (stubs/servers/start.sh makes its certificate and starts it); all state is in
// memory:
// - the Gestor portal, https://portal.example: the connector's three /api/.../local endpoints, and
//   under /gestor/ what the person using the Gestor does: create a request and get its link,
//   reopen it with a new link, read what was recorded;
// - the national NFS-e API: https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional and
//   https://sefin.nfse.gov.br/SefinNacional (DPS, NFS-e, events), https://adn.producaorestrita.nfse.gov.br/danfse/
//   and https://adn.nfse.gov.br/danfse/ (the DANFSe PDF). Its NFS-e and events are signed by a
//   certificate of its own, issued at start by start.sh's local CA.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

// Gestor calls store a Pending request under a new Guid, with a 64-hex token, a 900-second expiry
// and a challenge. The connector's local endpoints take that id and token and hand the request
// out. For emissions and cancellations they then accept a begin whose proof signs the challenge.
// On complete they check a signature and record the outcome. The NFS-e side takes a gzip-Base64
// DPS whose one signature covers infDPS and wraps it in an NFS-e signed with the authority key. It
// files that NFS-e under its access key and under environment plus DPS Id, so each DPS serves once
// per environment. DPS Ids and NFS-e numbers share one counter seeded with the Unix time.
const string Ns = "http://www.sped.fazenda.gov.br/nfse";
const string Ds = "http://www.w3.org/2000/09/xmldsig#";
var builder = WebApplication.CreateBuilder(args);
string folder = args.Length > 0 ? args[0] : ".";
// Any client certificate passes the handshake here, whereas the national API's hosts authenticate
// the caller by an ICP-Brasil client certificate.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
{
    ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "server.pem"), Path.Combine(folder, "server.key")),
    ClientCertificateMode = ClientCertificateMode.AllowCertificate,
    ClientCertificateValidation = (certificate, chain, errors) => true
})));
var app = builder.Build();

using var authorityKey = RSA.Create(2048);
using var issuer = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "ca.pem"), Path.Combine(folder, "ca.key"));
using var authority = new CertificateRequest("CN=Autoridade NFS-e (stand-in)", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .Create(issuer, issuer.NotBefore, DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
var requests = new ConcurrentDictionary<string, Pending>();
var invoices = new ConcurrentDictionary<string, Invoice>();
var dpsKeys = new ConcurrentDictionary<string, string>();
long sequence = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// The Gestor, for the person who uses it.
app.MapGet("/gestor/health", () => "ok");
app.MapPost("/gestor/certificate", (JsonObject body) => Create(new Pending { Mode = "certificate", Company = Text(body, "company"), Cnpj = Text(body, "cnpj") }));
app.MapPost("/gestor/emission", (JsonObject body) =>
{
    var r = new Pending { Mode = "emit", Company = Text(body, "company"), Cnpj = Text(body, "cnpj"), Customer = Text(body, "customer"),
        Competence = Text(body, "competence"), Environment = Text(body, "environment") ?? "homologation" };
    if (!decimal.TryParse(body["value"]?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out r.Value) || r.Cnpj == null
        || r.Competence == null || (r.Environment != "homologation" && r.Environment != "production")) return Error(400, "Dados da emissão inválidos.");
    r.DpsId = "DPS3550308" + "2" + r.Cnpj + "00001" + Interlocked.Increment(ref sequence).ToString("D15");
    XNamespace n = Ns;
    r.Xml = new XElement(n + "DPS", new XAttribute("versao", "1.01"), new XElement(n + "infDPS", new XAttribute("Id", r.DpsId),
        new XElement(n + "tpAmb", r.Environment == "production" ? "1" : "2"), new XElement(n + "dCompet", r.Competence),
        new XElement(n + "prest", new XElement(n + "CNPJ", r.Cnpj)), new XElement(n + "toma", new XElement(n + "xNome", r.Customer)),
        new XElement(n + "valores", new XElement(n + "vServPrest", new XElement(n + "vServ", r.Value.ToString("0.00", CultureInfo.InvariantCulture))))))
        .ToString(SaveOptions.DisableFormatting);
    return Create(r);
});
app.MapPost("/gestor/cancellation", (JsonObject body) =>
{
    if (!requests.TryGetValue(Text(body, "emission") ?? "", out var e) || e.Mode != "emit" || e.Status != "authorized") return Error(404, "NFS-e não encontrada.");
    var nfse = Load(e.Recorded);
    var r = new Pending { Mode = "cancel", Company = e.Company, Cnpj = e.Cnpj, Customer = e.Customer, Environment = e.Environment,
        Key = ((XmlElement)nfse.GetElementsByTagName("infNFSe", Ns)[0]).GetAttribute("Id")[3..],
        Number = nfse.GetElementsByTagName("nNFSe", Ns)[0]?.InnerText, Reason = Text(body, "reason"), Justification = Text(body, "justification") };
    if (r.Reason is not ("1" or "2" or "9") || (r.Justification ?? "").Length < 15) return Error(400, "Motivo ou justificativa inválidos.");
    XNamespace n = Ns;
    r.Xml = new XElement(n + "pedRegEvento", new XAttribute("versao", "1.01"), new XElement(n + "infPedReg", new XAttribute("Id", "PRE" + r.Key + "101101"),
        new XElement(n + "tpAmb", r.Environment == "production" ? "1" : "2"), new XElement(n + "CNPJAutor", r.Cnpj), new XElement(n + "chNFSe", r.Key),
        new XElement(n + "e101101", new XElement(n + "xDesc", "Cancelamento de NFS-e"), new XElement(n + "cMotivo", r.Reason), new XElement(n + "xMotivo", r.Justification))))
        .ToString(SaveOptions.DisableFormatting);
    return Create(r);
});
app.MapPost("/gestor/requests/{id}/reopen", (string id) =>
{
    if (!requests.TryGetValue(id, out var r)) return Error(404, "Pedido não encontrado.");
    lock (r)
    {
        if (r.State != "prepared") r.State = "sent";
        Renew(r);
        return Results.Json(new { id, link = Link(r) });
    }
});
app.MapGet("/gestor/requests/{id}", (string id) => requests.TryGetValue(id, out var r) ? Results.Json(r, new System.Text.Json.JsonSerializerOptions { IncludeFields = true }) : Error(404, "Pedido não encontrado."));

// The Gestor, for the connector.
app.MapPost("/api/certificate-connector/local", (JsonObject body) => Local(body, "certificate", Text(body, "action"), Text(body, "requestId")));
app.MapPost("/api/national-emissions/local", (JsonObject body) => Local(body, "emit", Text(body, "action"), Text(body, "id")));
app.MapPost("/api/national-cancellations/local", (JsonObject body) => Local(body, "cancel", Text(body, "operation"), Text(body, "id")));

// The national NFS-e API: the host says the environment (tpAmb 2 on the restricted-production hosts).
foreach (string prefix in new[] { "/API/SefinNacional", "/SefinNacional" })
{
    app.MapGet(prefix + "/dps/{id}", (HttpContext c, string id) => dpsKeys.TryGetValue(Amb(c) + id, out var key)
        ? Results.Json(new { chaveAcesso = key }) : Results.Json(Errors("E0404", "DPS não encontrada."), statusCode: 404));
    app.MapPost(prefix + "/nfse", (HttpContext c, JsonObject body) =>
    {
        XmlDocument dps;
        try { dps = Load(Decompress(Text(body, "dpsXmlGZipB64"))); }
        catch { return Reject("E0001", "DPS ilegível."); }
        var ns = Names(dps);
        var inf = dps.SelectSingleNode("/n:DPS/n:infDPS", ns) as XmlElement;
        if (inf == null || !Signed(dps, inf)) return Reject("E0714", "Assinatura da DPS inválida.");
        if (inf.SelectSingleNode("n:tpAmb", ns)?.InnerText != Amb(c)) return Reject("E0002", "Ambiente da DPS diferente do ambiente do serviço.");
        string id = inf.GetAttribute("Id");
        if (dpsKeys.ContainsKey(Amb(c) + id)) return Reject("E0014", "DPS já utilizada para outra NFS-e.");
        if (!decimal.TryParse(inf.SelectSingleNode("n:valores/n:vServPrest/n:vServ", ns)?.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) || value <= 0)
            return Reject("E0312", "Valor do serviço deve ser maior que zero.");
        string cnpj = inf.SelectSingleNode("n:prest/n:CNPJ", ns)?.InnerText ?? "";
        string number = Interlocked.Increment(ref sequence).ToString("D15");
        string key = "3550308" + Amb(c) + Regex.Replace(cnpj, "[^0-9]", "0").PadLeft(14, '0')[..14] + number
            + RandomNumberGenerator.GetString("0123456789", 13);
        var doc = Load($"<NFSe xmlns=\"{Ns}\" versao=\"1.01\"><infNFSe Id=\"NFS{key}\"><xLocEmi>São Paulo</xLocEmi><nNFSe>{number}</nNFSe>"
            + $"<dhProc>{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:sszzz}</dhProc></infNFSe></NFSe>");
        doc.DocumentElement.FirstChild.AppendChild(doc.ImportNode(dps.DocumentElement, true));
        var invoice = new Invoice { Key = key, Number = number, Cnpj = cnpj, Value = value, Amb = Amb(c), Xml = Sign(doc, "NFS" + key) };
        invoices[key] = invoice;
        dpsKeys[Amb(c) + id] = key;
        return Results.Json(new { chaveAcesso = key, nfseXmlGZipB64 = Compress(invoice.Xml) }, statusCode: 201);
    });
    app.MapGet(prefix + "/nfse/{key}", (HttpContext c, string key) => invoices.TryGetValue(key, out var i) && i.Amb == Amb(c)
        ? Results.Json(new { chaveAcesso = key, nfseXmlGZipB64 = Compress(i.Xml) }) : Results.Json(Errors("E0404", "NFS-e não encontrada."), statusCode: 404));
    app.MapPost(prefix + "/nfse/{key}/eventos", (HttpContext c, string key, JsonObject body) =>
    {
        if (!invoices.TryGetValue(key, out var invoice) || invoice.Amb != Amb(c)) return Results.Json(Errors("E0404", "NFS-e não encontrada."), statusCode: 404);
        XmlDocument request;
        try { request = Load(Decompress(Text(body, "pedidoRegistroEventoXmlGZipB64"))); }
        catch { return Reject("E0001", "Pedido de evento ilegível."); }
        var ns = Names(request);
        var inf = request.SelectSingleNode("/n:pedRegEvento/n:infPedReg", ns) as XmlElement;
        if (inf == null || inf.GetAttribute("Id") != "PRE" + key + "101101" || inf.SelectSingleNode("n:chNFSe", ns)?.InnerText != key)
            return Reject("E1001", "Pedido não corresponde à NFS-e.");
        if (inf.SelectSingleNode("n:CNPJAutor", ns)?.InnerText != invoice.Cnpj) return Reject("E1002", "Autor do evento diferente do prestador.");
        if (inf.SelectSingleNode("n:tpAmb", ns)?.InnerText != Amb(c)) return Reject("E0002", "Ambiente do evento diferente do ambiente do serviço.");
        if (!Signed(request, inf)) return Reject("E0714", "Assinatura do pedido de evento inválida.");
        lock (invoice)
        {
            if (invoice.Event != null) return Reject("E0840", "NFS-e já cancelada.");
            var doc = Load($"<evento xmlns=\"{Ns}\" versao=\"1.01\"><infEvento Id=\"EVT{key}101101001\"><nSeqEvento>001</nSeqEvento>"
                + $"<dhProc>{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:sszzz}</dhProc></infEvento></evento>");
            doc.DocumentElement.FirstChild.AppendChild(doc.ImportNode(request.DocumentElement, true));
            invoice.Event = Sign(doc, "EVT" + key + "101101001");
        }
        return Results.Json(new { eventoXmlGZipB64 = Compress(invoice.Event) }, statusCode: 201);
    });
    app.MapGet(prefix + "/nfse/{key}/eventos/101101/1", (HttpContext c, string key) => invoices.TryGetValue(key, out var i) && i.Amb == Amb(c) && i.Event != null
        ? Results.Json(new { eventoXmlGZipB64 = Compress(i.Event) }) : Results.Json(Errors("E0404", "Evento não encontrado."), statusCode: 404));
}
app.MapGet("/danfse/{key}", (HttpContext c, string key) => invoices.TryGetValue(key, out var i) && i.Amb == Amb(c)
    ? Results.Bytes(Pdf("DANFSe - Documento Auxiliar da NFS-e" + (i.Amb == "2" ? " (homologação, sem validade fiscal)" : ""),
        "Número: " + i.Number, "Chave de acesso: " + i.Key, "Prestador (CNPJ): " + i.Cnpj, "Valor do serviço: " + i.Value.ToString("0.00", CultureInfo.InvariantCulture)),
        "application/pdf")
    : Results.Json(Errors("E0404", "NFS-e não encontrada."), statusCode: 404));
app.Run();

IResult Create(Pending r)
{
    if (string.IsNullOrWhiteSpace(r.Company) || r.Company.Length > 200 || !Regex.IsMatch(r.Cnpj ?? "", "^[A-Z0-9]{12}[0-9]{2}$"))
        return Error(400, "Empresa ou CNPJ inválidos.");
    r.Id = Guid.NewGuid().ToString();
    Renew(r);
    requests[r.Id] = r;
    return Results.Json(new { id = r.Id, link = Link(r) });
}

// A new token and expiry, and the challenge over them, as the connector's validators compute it.
void Renew(Pending r)
{
    r.Token = RandomNumberGenerator.GetHexString(64, true);
    r.Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900;
    string version = r.Environment == "production" ? "production v2" : "homologacao v1";
    r.Challenge = r.Mode switch
    {
        "certificate" => "DRAREVIO Gestor NFSe - teste de assinatura v1\nhttps://gestor.example\nEmpresa: " + r.Cnpj + "\nSolicitacao: " + r.Id + "\nExpira: " + r.Expires
            + "\nDesafio: " + RandomNumberGenerator.GetHexString(64, true) + "\nEste teste nao emite nota nem autoriza representacao fiscal.",
        "emit" => "DRAREVIO NFS-e " + version + "\n" + r.Id + "\n" + r.DpsId + "\n" + Hash(r.Xml) + "\n" + r.Expires + "\n" + Hash(r.Token),
        _ => "DRAREVIO cancelamento " + version + "\n" + r.Id + "\n" + r.Key + "\n" + Hash(r.Xml) + "\n" + r.Expires + "\n" + Hash(r.Token)
    };
}

IResult Local(JsonObject body, string mode, string action, string id)
{
    if (id == null || !requests.TryGetValue(id, out var r) || r.Mode != mode) return Error(404, "Pedido não encontrado.");
    lock (r)
    {
        if (Text(body, "token") != r.Token) return Error(403, "Pedido não autorizado.");
        if (r.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Error(410, "Pedido vencido. Gere outro no Gestor.");
        int version = r.Environment == "production" ? 2 : 1;
        switch (action)
        {
            case "request" when mode == "certificate":
                if (r.Status != null) return Error(409, "Pedido já processado.");
                return Results.Json(new { version = 1, requestId = r.Id, origin = "https://gestor.example", company = r.Company, cnpj = r.Cnpj, expires = r.Expires, message = r.Challenge });
            case "request" when mode == "emit":
                return Results.Json(new { version, requestId = r.Id, origin = "https://gestor.vendor.example", company = r.Company, cnpj = r.Cnpj, xml = r.Xml, dpsId = r.DpsId,
                    challenge = r.Challenge, state = r.State, customer = r.Customer, competence = r.Competence, environment = r.Environment, expires = r.Expires, value = r.Value });
            case "request":
                return Results.Json(new { version, environment = r.Environment, requestId = r.Id, origin = "https://gestor.example", company = r.Company, cnpj = r.Cnpj, xml = r.Xml,
                    key = r.Key, challenge = r.Challenge, state = r.State, number = r.Number, customer = r.Customer, reason = r.Reason, justification = r.Justification, expires = r.Expires });
            case "begin" when mode != "certificate":
                if (!Proved(body["proof"], r.Id, r.Challenge)) return Error(400, "Assinatura da confirmação inválida.");
                bool canSend = r.State == "prepared";
                if (canSend) r.State = "sent";
                return Results.Json(new { canSend });
            case "complete" when mode == "certificate":
                var response = body["response"];
                if (r.Status != null) return Error(409, "Pedido já processado.");
                if (Text(response, "requestId") != r.Id || !Verify(Text(response, "certificateDer"), Text(response, "signatureBase64"), r.Challenge))
                    return Error(400, "Assinatura do certificado inválida.");
                r.Status = "connected";
                r.Certificate = Text(response, "certificateDer");
                return Results.Json(new { ok = true });
            case "complete":
                string status = Text(body, "status"), xml = Text(body, "xml") ?? "", message = Text(body, "message") ?? "";
                string result = mode == "emit"
                    ? "DRAREVIO NFS-e retorno v1\n" + r.Id + "\n" + status + "\n" + Hash(xml) + "\n" + Hash(Text(body, "pdf") ?? "") + "\n" + message
                    : "DRAREVIO cancelamento retorno v1\n" + r.Id + "\n" + status + "\n" + Hash(xml) + "\n" + message;
                if (!Proved(body["proof"], r.Id, result)) return Error(400, "Assinatura do retorno inválida.");
                r.State = r.Status = status;
                r.Recorded = xml;
                r.Pdf = Text(body, "pdf");
                r.Message = message;
                r.Certificate = Text(body["proof"], "certificateDer");
                return Results.Json(new { ok = true });
        }
        return Error(400, "Ação desconhecida.");
    }
}

static string Text(JsonNode node, string name) => node is JsonObject o && o[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;
static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
static object Errors(string code, string text) => new { erros = new[] { new { Codigo = code, Descricao = text } } };
static IResult Reject(string code, string text) => Results.Json(Errors(code, text), statusCode: 400);
static string Link(Pending r) => "lmrnfse://" + r.Mode + "/" + r.Id + "/" + r.Token;
static string Amb(HttpContext c) => c.Request.Host.Host.Contains("producaorestrita") ? "2" : "1";
static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
static bool Proved(JsonNode proof, string id, string message) =>
    proof?["type"]?.ToString() == "1" && Text(proof, "requestId") == id && Verify(Text(proof, "certificateDer"), Text(proof, "signature"), message);

static bool Verify(string certificateDer, string signature, string message)
{
    try
    {
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateDer));
        using var key = certificate.GetRSAPublicKey();
        return key != null && key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    catch { return false; }
}

static XmlDocument Load(string xml)
{
    var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
    using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
    doc.Load(reader);
    return doc;
}

static XmlNamespaceManager Names(XmlDocument doc)
{
    var ns = new XmlNamespaceManager(doc.NameTable);
    ns.AddNamespace("n", Ns);
    ns.AddNamespace("ds", Ds);
    return ns;
}

// The one signature under the root, over the element signed, checked with the certificate it carries.
static bool Signed(XmlDocument doc, XmlElement signed)
{
    try
    {
        var signature = (XmlElement)doc.DocumentElement.SelectSingleNode("ds:Signature", Names(doc));
        var xml = new SignedXml(doc);
        xml.LoadXml(signature);
        if (xml.SignedInfo.References.Count != 1 || ((Reference)xml.SignedInfo.References[0]).Uri != "#" + signed.GetAttribute("Id")) return false;
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signature.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", Names(doc)).InnerText));
        return xml.CheckSignature(certificate, true);
    }
    catch { return false; }
}

string Sign(XmlDocument doc, string id)
{
    var xml = new SignedXml(doc) { SigningKey = authorityKey };
    xml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
    xml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
    var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
    reference.AddTransform(new XmlDsigC14NTransform());
    xml.AddReference(reference);
    xml.KeyInfo = new KeyInfo();
    xml.KeyInfo.AddClause(new KeyInfoX509Data(authority));
    xml.ComputeSignature();
    doc.DocumentElement.AppendChild(doc.ImportNode(xml.GetXml(), true));
    return doc.OuterXml;
}

static string Compress(string xml)
{
    using var output = new MemoryStream();
    using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes(xml));
    return Convert.ToBase64String(output.ToArray());
}

static string Decompress(string b64)
{
    using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(b64)), CompressionMode.Decompress);
    using var reader = new StreamReader(gzip, Encoding.UTF8);
    return reader.ReadToEnd();
}

// A one-page PDF with the lines in Helvetica.
static byte[] Pdf(params string[] lines)
{
    string text = "BT /F1 12 Tf 50 780 Td 18 TL" + string.Concat(lines.Select(l => " (" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '")) + " ET";
    string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        "<< /Length " + Encoding.Latin1.GetByteCount(text) + " >>\nstream\n" + text + "\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
    var pdf = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++)
    {
        offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
        pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
    }
    int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
    pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
    foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
    pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
    return Encoding.Latin1.GetBytes(pdf.ToString());
}

class Pending
{
    public string Mode, Id, Token, State = "prepared", Environment = "homologation", Company, Cnpj, Customer, Competence, Xml, DpsId, Key, Number,
        Reason, Justification, Challenge, Status, Recorded, Pdf, Message, Certificate;
    public decimal Value;
    public long Expires;
}

class Invoice
{
    public string Key, Number, Cnpj, Amb, Xml, Event;
    public decimal Value;
}
