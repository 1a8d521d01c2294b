/*
 * Builds, signs and confirms cancellation events for an NFS-e on the national service. Validate
 * checks a cancellation request against the current launch and a challenge string. Execute first
 * queries the service for an existing event, and posts a newly signed request only when that query
 * returns 404 and sending is allowed. A returned event is decoded from gzip-base64, checked by
 * CheckEventCore against the same request, and has its XML signature verified, with one retry
 * after re-reading Latin-1 text as UTF-8. SelfTest replaces the shared
 * NationalEmission.testTransport hook with canned replies to drive these paths offline, and resets
 * it to null at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
namespace TalvoRa{public static class NationalCancellation{const string Ns="http://www.sped.fazenda.gov.br/nfse";const string Sefin="https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional";internal static string EnvironmentOf(CancellationRequest r){string e=r.environment??"homologation";if(e!="homologation"&&e!="production")throw new Exception("Ambiente inválido.");return e;}internal static string SefinFor(CancellationRequest r){return EnvironmentOf(r)=="production"?"https://sefin.nfse.gov.br/SefinNacional":Sefin;}
/// <summary>
/// Parsing keeps whitespace so that signature digests see the exact text, disables DTDs and
/// external resolution, and caps input at 1,048,576 characters. Any element with an ID or id
/// attribute, or two elements sharing one Id, is rejected, so a reference by Id can resolve to only
/// one element. Example: two infPedReg copies both carrying the same PRE Id fail here, before any
/// signing.
/// </summary>
static XmlDocument Read(string xml){var d=new XmlDocument{PreserveWhitespace=true,XmlResolver=null};using(var r=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576}))d.Load(r);var ids=new HashSet<string>();foreach(XmlElement n in d.SelectNodes("//*[@Id or @ID or @id]")){if(n.HasAttribute("ID")||n.HasAttribute("id")||!ids.Add(n.GetAttribute("Id")))throw new Exception("Identificadores XML ambíguos.");}return d;}
/// <summary>
/// Prefix n maps to the NFS-e namespace and ds to XML Signature; every XPath in this class uses
/// these two prefixes.
/// </summary>
static XmlNamespaceManager Names(XmlDocument doc){var n=new XmlNamespaceManager(doc.NameTable);n.AddNamespace("n",Ns);n.AddNamespace("ds","http://www.w3.org/2000/09/xmldsig#");return n;}
/// <summary>
/// Exactly one match that is an element is required. Zero matches, duplicates, or a non-element
/// node all throw with the path in the message, so a second copy of a checked field cannot go
/// unseen.
/// </summary>
static XmlElement One(XmlNode parent,string path,XmlNamespaceManager ns){var items=parent.SelectNodes(path,ns);if(items.Count!=1||!(items[0] is XmlElement))throw new Exception("Estrutura de evento inválida: "+path);return (XmlElement)items[0];}
/// <summary>
/// The key must be 50 digits and cnpj 14 digits. A null value is tested as an empty string and
/// fails.
/// </summary>
static void CheckRequest(XmlDocument doc,XmlElement info,CancellationRequest r,XmlNamespaceManager ns){if(!Regex.IsMatch(r.key??"","^[0-9]{50}$")||!Regex.IsMatch(r.cnpj??"","^[0-9]{14}$"))throw new Exception("Identificação inválida.");
// Id must be PRE followed by the key and 101101, the same code as the e101101 element, and tpAmb
// must be 1 for production and 2 for homologation. Example: a key of fifty 1s needs the Id PRE,
// then fifty 1s, then 101101.
if(info.GetAttribute("Id")!="PRE"+r.key+"101101"||One(info,"n:tpAmb",ns).InnerText!=(EnvironmentOf(r)=="production"?"1":"2")||One(info,"n:chNFSe",ns).InnerText!=r.key||One(info,"n:CNPJAutor",ns).InnerText!=r.cnpj)throw new Exception("Nota, autor ou ambiente diferente do pedido.");
// Only cMotivo 1, 2 or 9 is accepted, xDesc must equal the fixed Portuguese text, and xMotivo
// needs at least 15 characters. One also requires each of these elements to appear exactly once.
var e=One(info,"n:e101101",ns);if(One(e,"n:xDesc",ns).InnerText!="Cancelamento de NFS-e"||new List<string>{"1","2","9"}.Contains(One(e,"n:cMotivo",ns).InnerText)==false||One(e,"n:xMotivo",ns).InnerText.Length<15)throw new Exception("Motivo inválido.");}
/// <summary>
/// The request expires at most 960 seconds after Core.Now() and must not already be expired. The
/// version must be 2 in production and 1 in homologation.
/// </summary>
public static void Validate(CancellationRequest r,Launch launch){if(r==null||r.version!=(EnvironmentOf(r)=="production"?2:1)||r.origin!=Core.Origin||r.requestId!=launch.Id||launch.Mode!="cancel"||r.expires<=Core.Now()||r.expires>Core.Now()+960)throw new Exception("Solicitação vencida ou inválida.");
// After the header checks, the request XML is parsed and must match the request fields. It must
// also still be unsigned.
var doc=Read(r.xml);var ns=Names(doc);var info=One(doc,"/n:pedRegEvento/n:infPedReg",ns);CheckRequest(doc,info,r,ns);
if(doc.GetElementsByTagName("Signature","http://www.w3.org/2000/09/xmldsig#").Count!=0)throw new Exception("Pedido já assinado.");
// cMotivo and xMotivo in the XML must equal the reason and justification fields, so the values
// carried outside the XML agree with the ones that get signed.
var e=One(info,"n:e101101",ns);if(One(e,"n:cMotivo",ns).InnerText!=r.reason||One(e,"n:xMotivo",ns).InnerText!=r.justification)throw new Exception("Resumo divergente.");
// The challenge is rebuilt from these parts joined by newlines: an environment label, requestId,
// key, hash of the XML, expiry and hash of the launch token. Any change to the XML, token or
// expiry makes it differ from r.challenge.
string payload=(EnvironmentOf(r)=="production"?"DRAREVIO cancelamento production v2\n":"DRAREVIO cancelamento homologacao v1\n")+r.requestId+"\n"+r.key+"\n"+NationalEmission.Hash(r.xml)+"\n"+r.expires+"\n"+NationalEmission.Hash(launch.Token);if(payload!=r.challenge)throw new Exception("Conteúdo divergente.");}
/// <summary>
/// Sign repeats the request checks on a fresh parse rather than relying on Validate, because
/// Execute calls it directly. It then signs infPedReg by its Id.
/// </summary>
static string Sign(CancellationRequest r,X509Certificate2 cert){var doc=Read(r.xml);var ns=Names(doc);var info=One(doc,"/n:pedRegEvento/n:infPedReg",ns);CheckRequest(doc,info,r,ns);
if(doc.GetElementsByTagName("Signature","http://www.w3.org/2000/09/xmldsig#").Count!=0)throw new Exception("Pedido já assinado.");
// The certificate must be inside its validity window, compared in UTC at signing time.
if(cert.NotAfter.ToUniversalTime()<=DateTime.UtcNow||cert.NotBefore.ToUniversalTime()>DateTime.UtcNow)throw new Exception("Certificado fora da validade.");
using(RSA rsa=cert.GetRSAPrivateKey())
{
    // A certificate without an RSA private key yields null and is refused, as is any RSA key
    // shorter than 2048 bits.
    if(rsa==null||rsa.KeySize<2048)throw new Exception("Chave RSA indisponível.");
    // Resolver is null so that no external reference is fetched while signing.
    var s=new SignedXml(doc);s.Resolver=null;s.SigningKey=rsa;
    s.SignedInfo.CanonicalizationMethod="http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    // This signature uses RSA-SHA1 with inclusive C14N and a SHA-1 digest. Inclusive C14N is also
    // one of the transforms that CheckEventCore allows.
    s.SignedInfo.SignatureMethod="http://www.w3.org/2000/09/xmldsig#rsa-sha1";
    // The reference targets infPedReg through its Id, which Read has already made unique.
    var reference=new Reference("#"+info.GetAttribute("Id"));reference.DigestMethod="http://www.w3.org/2000/09/xmldsig#sha1";
    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());reference.AddTransform(new XmlDsigC14NTransform());
    s.AddReference(reference);s.KeyInfo=new KeyInfo();s.KeyInfo.AddClause(new KeyInfoX509Data(cert));s.ComputeSignature();
    // The Signature becomes the last child of pedRegEvento, a sibling after infPedReg.
    doc.DocumentElement.AppendChild(doc.ImportNode(s.GetXml(),true));
    // The signed document is reloaded and verified against the certificate's key only (true skips
    // chain building), so a bad key or digest throws before anything is sent.
    var verify=new SignedXml(doc);verify.LoadXml((XmlElement)doc.GetElementsByTagName("Signature","http://www.w3.org/2000/09/xmldsig#")[0]);
    if(!verify.CheckSignature(cert,true))throw new Exception("Assinatura inválida.");
    return doc.OuterXml;
}}
/// <summary>
/// Runs the same check as CheckEventCore, but on any failure it first stores the raw event XML
/// through EmissionDiagnostics and then rethrows the original exception.
/// </summary>
internal static void CheckEvent(string xml,CancellationRequest r)
{
    try{CheckEventCore(xml,r);}
    catch{EmissionDiagnostics.CaptureCancellationEvent(xml);throw;}
}
static void CheckEventCore(string xml,CancellationRequest r)
{
    EmissionDiagnostics.Stage("validar-estrutura-cancelamento");
    // The document must have a root evento holding exactly one infEvento and exactly one
    // Signature.
    var doc=Read(xml);var ns=Names(doc);var evento=One(doc,"/n:evento/n:infEvento",ns);var signature=One(doc,"/n:evento/ds:Signature",ns);
    // The Id must be EVT plus the key plus 101101001, and nSeqEvento may be written as 001 or 1.
    if(evento.GetAttribute("Id")!="EVT"+r.key+"101101001"||(One(evento,"n:nSeqEvento",ns).InnerText!="001"&&One(evento,"n:nSeqEvento",ns).InnerText!="1"))throw new Exception("Evento diferente do cancelamento solicitado.");
    // The embedded pedRegEvento is checked against the same request, so an event for another note,
    // author or environment fails.
    CheckRequest(doc,One(evento,"n:pedRegEvento/n:infPedReg",ns),r,ns);
    EmissionDiagnostics.Stage("validar-assinatura-cancelamento");
    EmissionDiagnostics.SignatureTransforms(signature,ns);
    // Exclusive canonicalization with comments is added to the allowed list because events
    // returned by the service may use it. The transform check below admits only the transforms it names.
    var s=new SignedXml(doc);s.Resolver=null;s.SafeCanonicalizationMethods.Add("http://www.w3.org/2001/10/xml-exc-c14n#WithComments");
    // Exactly one reference is allowed, and it must target the infEvento Id, so the signature
    // covers the element whose fields were just checked.
    s.LoadXml(signature);if(s.SignedInfo.References.Count!=1||((Reference)s.SignedInfo.References[0]).Uri!="#"+evento.GetAttribute("Id"))throw new Exception("Referência de assinatura inválida.");
    // Each transform must be enveloped-signature, inclusive C14N or exclusive C14N with comments;
    // any other algorithm throws.
    foreach(Transform transform in((Reference)s.SignedInfo.References[0]).TransformChain)if(transform.Algorithm!="http://www.w3.org/2000/09/xmldsig#enveloped-signature"&&transform.Algorithm!="http://www.w3.org/TR/2001/REC-xml-c14n-20010315"&&transform.Algorithm!="http://www.w3.org/2001/10/xml-exc-c14n#WithComments")throw new Exception("Transformação não permitida.");
    // The signature is verified against the certificate embedded in the event, and that certificate
    // must chain to a trusted root. Only the offline self-test, which answers through testTransport
    // with its own test certificate, checks the signature alone.
    var cert=One(signature,"ds:KeyInfo/ds:X509Data/ds:X509Certificate",ns);using(var c=new X509Certificate2(Convert.FromBase64String(cert.InnerText)))if(!s.CheckSignature(c,NationalEmission.testTransport!=null))throw new Exception("Assinatura fiscal do evento inválida.");
}
/// <summary>
/// Walks the deserialized JSON depth-first and collects every string stored under eventoXmlGZipB64
/// or arquivoXml at any depth, through dictionaries, object arrays and ArrayLists. Example:
/// {retEvento:[{eventoXmlGZipB64:"A"}]} yields ["A"]. Two such entries yield two payloads, which
/// Accepted rejects.
/// </summary>
static void EventPayloads(object data,List<string> output)
{
    var dict=data as Dictionary<string,object>;
    if(dict!=null)
    {
        foreach(var item in dict)
        {
            // A matching key whose value is not a string falls through, and its value is searched
            // only if it is a dictionary or array.
            if((item.Key=="eventoXmlGZipB64"||item.Key=="arquivoXml")&&item.Value is string){output.Add((string)item.Value);continue;}
            if(item.Value is Dictionary<string,object>||item.Value is object[]||item.Value is ArrayList)EventPayloads(item.Value,output);
        }
        return;
    }
    var enumerable=data as IEnumerable;
    // Strings are excluded here because they enumerate as characters; scalars end the recursion.
    if(enumerable!=null&&!(data is string))foreach(var item in enumerable)EventPayloads(item,output);
}
/// <summary>
/// Accepts either base64 of gzip data or base64 of that base64 text. The two are told apart by the
/// gzip header bytes 31, 139, 8.
/// </summary>
static string DecodeEvent(string payload)
{
    // A null payload, or one longer than 16,000,000 characters, is refused before decoding.
    if(payload==null||payload.Length>16000000)throw new Exception("Evento excede o limite permitido.");
    byte[] bytes=Convert.FromBase64String(payload);
    // Bytes without the gzip header are read as strict UTF-8 text and base64-decoded once more;
    // invalid UTF-8 or invalid base64 throws.
    if(bytes.Length<3||bytes[0]!=31||bytes[1]!=139||bytes[2]!=8){payload=new UTF8Encoding(false,true).GetString(bytes);bytes=Convert.FromBase64String(payload);}
    // Only one extra layer is unwrapped, so a payload wrapped twice fails here.
    if(bytes.Length<3||bytes[0]!=31||bytes[1]!=139||bytes[2]!=8)throw new Exception("Formato de evento inválido.");
    // The bytes are turned back into base64 because Decompress takes base64 text.
    return NationalEmission.Decompress(Convert.ToBase64String(bytes));
}
/// <summary>
/// Returns the XML that verified, which may differ from the input. If the only failure is the
/// signature check, the text is treated as UTF-8 bytes that were read as Latin-1 (code page 28591),
/// and the repaired text is validated from scratch. Example: emissão garbled as emissÃ£o maps back
/// to emissão and is returned.
/// </summary>
internal static string ValidateReturnedEvent(string xml,CancellationRequest r)
{
    try{CheckEventCore(xml,r);return xml;}catch(Exception exception)
    {
        if(exception.Message=="Assinatura fiscal do evento inválida.")
        {
            try
            {
                // Exception fallbacks make a character outside Latin-1, or a byte sequence that is
                // not valid UTF-8, throw. The empty catch then lets the original error stand.
                var legacy=Encoding.GetEncoding(28591,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
                string fixedXml=new UTF8Encoding(false,true).GetString(legacy.GetBytes(xml));
                // When the conversion changes nothing, there is no encoding damage to undo and the
                // original failure is kept.
                if(fixedXml!=xml){CheckEventCore(fixedXml,r);return fixedXml;}
            }
            catch{}
        }
        // Only the original input is captured, never the converted text.
        EmissionDiagnostics.CaptureCancellationEvent(xml);
        // A bare throw rethrows the first exception with its message and stack trace.
        throw;
    }
}
/// <summary>
/// Parses the reply body as UTF-8 JSON, requires exactly one event payload anywhere in it, then
/// decodes and validates it. The result reports cancelled and carries the XML that passed
/// validation.
/// </summary>
static CancellationResult Accepted(NationalReply reply,CancellationRequest r)
{
    EmissionDiagnostics.Stage("decodificar-cancelamento");
    var payloads=new List<string>();
    EventPayloads(NationalEmission.Json().DeserializeObject(Encoding.UTF8.GetString(reply.Bytes)),payloads);
    // Zero payloads and several payloads both throw rather than picking one.
    if(payloads.Count!=1)throw new Exception("Retorno sem evento único de cancelamento.");
    string xml=ValidateReturnedEvent(DecodeEvent(payloads[0]),r);
    return new CancellationResult{status="cancelled",xml=xml,message="Cancelamento "+(EnvironmentOf(r)=="production"?"em produção":"de homologação")+" confirmado pelo autorizador."};
}
/// <summary>
/// Queries before sending so that an existing cancellation is found instead of being sent again. A
/// 200 means an event already exists and is validated. Any status other than 404, or a 404 with
/// canSend false, returns a result carrying only a message, with nothing posted.
/// </summary>
public static async Task<CancellationResult> Execute(CancellationRequest r,X509Certificate2 cert,bool canSend)
{
    string baseUrl=SefinFor(r)+"/nfse/"+r.key+"/eventos";
    // The query URL adds event code 101101 and sequence 1. It is sent with a null body, which the
    // SelfTest transports treat as a query.
    NationalReply query=await NationalEmission.Call(baseUrl+"/101101/1",null,cert);
    if(query.Status==200)return Accepted(query,r);
    if(query.Status!=404||!canSend)return new CancellationResult{message="Cancelamento ainda não confirmado. Consulte novamente; nenhum reenvio foi realizado."};
    // Reached only after a 404 with canSend true. The request is signed, compressed into
    // gzip-base64 and posted as pedidoRegistroEventoXmlGZipB64.
    NationalReply response=await NationalEmission.Call(baseUrl,NationalEmission.Json().Serialize(new{pedidoRegistroEventoXmlGZipB64=NationalEmission.Compress(Sign(r,cert))}),cert);
    // Both 200 and 201 count as acceptance, but the returned event must still pass Accepted,
    // otherwise its exception propagates.
    if(response.Status==200||response.Status==201)return Accepted(response,r);
    if(response.Status==400)
    {
        var data=NationalEmission.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(response.Bytes));
        // A 400 with an erros member is a rejection, and the errors are re-serialized and cut to
        // 1,000 characters. A 400 without erros falls through to the unconfirmed result.
        object errors;if(data!=null&&data.TryGetValue("erros",out errors)&&errors!=null){string text=NationalEmission.Json().Serialize(errors);return new CancellationResult{status="rejected",message=text.Substring(0,Math.Min(1000,text.Length))};}
    }
    // Any other status leaves the outcome unknown, so the message asks for a query rather than a
    // resend.
    return new CancellationResult{message="Retorno não confirmado (HTTP "+response.Status+"). Consulte o mesmo pedido antes de qualquer nova tentativa."};
}
/// <summary>
/// Exercises Execute, Sign and the event checks offline with canned transports, throwing on the
/// first expectation that fails. The request uses a key of fifty 1s. Setting exclusive switches the
/// event fixture to exclusive C14N with comments and nSeqEvento 1.
/// </summary>
internal static void SelfTest(X509Certificate2 cert,string environment="homologation",bool exclusive=false)
{
    var r=new CancellationRequest{environment=environment,key=new string('1',50),cnpj="11222333000181"};
    r.xml="<pedRegEvento xmlns=\""+Ns+"\" versao=\"1.01\"><infPedReg Id=\"PRE"+r.key+"101101\"><tpAmb>2</tpAmb><CNPJAutor>"+r.cnpj+"</CNPJAutor><chNFSe>"+r.key+"</chNFSe><e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>Teste de cancelamento: emissão sem envio real</xMotivo></e101101></infPedReg></pedRegEvento>";
    // tpAmb follows the environment so that CheckRequest accepts the fixture.
    if(environment=="production")r.xml=r.xml.Replace("<tpAmb>2</tpAmb>","<tpAmb>1</tpAmb>");
    // posts counts requests with a body, to prove that queries and unknown outcomes never post.
    int posts=0;
    try
    {
        NationalEmission.testTransport=(url,body,c)=>
        {
            // Queries get a 404, so Execute goes on to post only when canSend is true.
            if(body==null)return Task.FromResult(new NationalReply{Status=404,Bytes=Encoding.UTF8.GetBytes("{}")});
            posts++;
            var sent=NationalEmission.Json().Deserialize<Dictionary<string,object>>(body);
            string sentXml=NationalEmission.Decompress((string)sent["pedidoRegistroEventoXmlGZipB64"]);
            // A posted request must carry a signature, and the fixed 400 reply with erros drives
            // the rejected path.
            if(!sentXml.Contains("Signature"))throw new Exception("Unsigned cancellation");
            return Task.FromResult(new NationalReply{Status=400,Bytes=Encoding.UTF8.GetBytes("{\"erros\":[\"TEST ONLY\"]}")});
        };
        var query=Execute(r,cert,false).GetAwaiter().GetResult();
        if(query.status!="unknown"||posts!=0)throw new Exception("Query sent cancellation");
        var rejected=Execute(r,cert,true).GetAwaiter().GetResult();
        if(rejected.status!="rejected"||posts!=1)throw new Exception("Rejection failed");
        // With 503 for every call, the query fails with a non-404 status, so no second post may
        // occur and posts stays at 1.
        NationalEmission.testTransport=(url,body,c)=>Task.FromResult(new NationalReply{Status=503,Bytes=Encoding.UTF8.GetBytes("{}")});
        var unknown=Execute(r,cert,true).GetAwaiter().GetResult();
        if(unknown.status!="unknown"||posts!=1)throw new Exception("Ambiguous request resent");
        string good=r.xml;
        // Switching tpAmb to the other environment must make Sign refuse the request.
        r.xml=r.xml.Replace(environment=="production"?"<tpAmb>1":"<tpAmb>2",environment=="production"?"<tpAmb>2":"<tpAmb>1");
        bool wrongEnvironment=false;try{Sign(r,cert);}catch{wrongEnvironment=true;}if(!wrongEnvironment)throw new Exception("Production event accepted");
        r.xml=good;
        // Wraps the signed request in an evento with the expected EVT Id, so it can be signed like
        // a service response.
        var doc=Read("<evento xmlns=\""+Ns+"\"><infEvento Id=\"EVT"+r.key+"101101001\"><nSeqEvento>001</nSeqEvento>"+Sign(r,cert)+"</infEvento></evento>");
        if(exclusive)doc.SelectSingleNode("//*[local-name()='nSeqEvento']").InnerText="1";
        using(RSA rsa=cert.GetRSAPrivateKey())
        {
            var signed=new SignedXml(doc);signed.SigningKey=rsa;
            signed.SignedInfo.CanonicalizationMethod="http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            signed.SignedInfo.SignatureMethod="http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            var reference=new Reference("#EVT"+r.key+"101101001");reference.DigestMethod="http://www.w3.org/2000/09/xmldsig#sha1";
            // Only the second transform depends on exclusive, so the two runs cover both allowed
            // canonicalizations.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());reference.AddTransform(exclusive?(Transform)new XmlDsigExcC14NTransform(true):new XmlDsigC14NTransform());signed.AddReference(reference);
            signed.KeyInfo=new KeyInfo();signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));signed.ComputeSignature();doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(),true));
        }
        string xml=doc.OuterXml;
        // Simulates UTF-8 bytes read as Latin-1. The accent in emissão guarantees that the text
        // changes.
        string legacyXml=Encoding.GetEncoding(28591).GetString(Encoding.UTF8.GetBytes(xml));
        if(legacyXml==xml)throw new Exception("Encoding fixture needs accents");
        // Both the intact XML and the garbled XML must come back as the intact XML.
        if(ValidateReturnedEvent(xml,r)!=xml||ValidateReturnedEvent(legacyXml,r)!=xml)throw new Exception("Encoding recovery failed");
        // Altering signed text in the garbled XML must still fail, so recovery cannot make changed
        // content verify.
        bool encodingTampered=false;try{ValidateReturnedEvent(legacyXml.Replace("Teste de cancelamento","Conteudo adulterado"),r);}catch{encodingTampered=true;}
        if(!encodingTampered)throw new Exception("Tampering passed encoding recovery");
        string encodingBody=NationalEmission.Json().Serialize(new{eventoXmlGZipB64=NationalEmission.Compress(legacyXml)});
        // Any post here fails the test, and the 200 reply carries the garbled event, which must
        // come back repaired.
        NationalEmission.testTransport=(url,body,c)=>{if(body!=null)throw new Exception("Recovery resent event");return Task.FromResult(new NationalReply{Status=200,Bytes=Encoding.UTF8.GetBytes(encodingBody)});};
        var recovered=Execute(r,cert,false).GetAwaiter().GetResult();
        if(recovered.status!="cancelled"||recovered.xml!=xml)throw new Exception("Recovered XML not returned to Gestor");
        // Begin starts a diagnostics session. A passing CheckEvent must save no file, while a
        // failing one must save its exact input under the logs folder.
        var diag=EmissionDiagnostics.Begin();
        CheckEvent(doc.OuterXml,r);
        if(diag.EventFile!=null)throw new Exception("Successful event captured");
        bool tampered=false;try{CheckEvent(doc.OuterXml.Replace("Teste de cancelamento","Conteudo adulterado"),r);}catch{tampered=true;}
        if(!tampered)throw new Exception("Tampered event accepted");
        if(diag.EventCapture!="saved"||diag.EventFile==null)throw new Exception("Failed event not captured");
        string capturedPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DRAREVIO Conector","logs",diag.EventFile);
        if(File.ReadAllText(capturedPath)!=doc.OuterXml.Replace("Teste de cancelamento","Conteudo adulterado"))throw new Exception("Captured XML changed");
        // A second session reusing the same Id must not overwrite the saved file, and it reports
        // write-failed.
        var second=EmissionDiagnostics.Begin();
        second.Id=diag.Id;
        EmissionDiagnostics.CaptureCancellationEvent("overwrite");
        if(second.EventCapture!="write-failed"||File.ReadAllText(capturedPath)=="overwrite")throw new Exception("Diagnostic overwrite allowed");
        var oversized=EmissionDiagnostics.Begin();
        // At 1,048,577 characters the capture must be refused with size-limit and no file.
        EmissionDiagnostics.CaptureCancellationEvent(new string('x',1048577));
        if(oversized.EventCapture!="size-limit"||oversized.EventFile!=null)throw new Exception("Capture limit bypassed");
        EmissionDiagnostics.Begin();
        string bodyJson=NationalEmission.Json().Serialize(new{eventoXmlGZipB64=NationalEmission.Compress(doc.OuterXml)});
        NationalEmission.testTransport=(url,bodyUsed,c)=>Task.FromResult(new NationalReply{Status=200,Bytes=Encoding.UTF8.GetBytes(bodyJson)});
        var signedRecovered=Execute(r,cert,false).GetAwaiter().GetResult();
        if(signedRecovered.status!="cancelled")throw new Exception("Signed event recovery failed");
        string encoded=NationalEmission.Compress(doc.OuterXml);
        // Three envelopes must be accepted: the payload directly, the payload base64-wrapped once
        // more, and the payload nested in a retEvento array.
        object[] responses=new object[]{new{eventoXmlGZipB64=encoded},new{eventoXmlGZipB64=Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded))},new{retEvento=new[]{new{eventoXmlGZipB64=encoded}}}};
        foreach(var response in responses)
        {
            // The transport lambda reads bodyJson each time it is called, so reassigning it
            // changes the reply for the next Execute.
            bodyJson=NationalEmission.Json().Serialize(response);
            NationalEmission.testTransport=(url,bodyUsed,c)=>{if(bodyUsed!=null)throw new Exception("Unexpected resend");return Task.FromResult(new NationalReply{Status=200,Bytes=Encoding.UTF8.GetBytes(bodyJson)});};
            var recoveredResponse=Execute(r,cert,false).GetAwaiter().GetResult();
            if(recoveredResponse.status!="cancelled")throw new Exception("Query event envelope failed");
        }
        // An empty retEvento, two payloads, and an altered event must all throw.
        object[] invalidResponses=new object[]{new{retEvento=new object[0]},new{retEvento=new[]{new{eventoXmlGZipB64=encoded},new{eventoXmlGZipB64=encoded}}},new{eventoXmlGZipB64=NationalEmission.Compress(doc.OuterXml.Replace("Teste de cancelamento","Adulterado"))}};
        for(int i=0;i<invalidResponses.Length;i++)
        {
            // The transport set in the last loop iteration still serves these replies, now with
            // the new bodyJson.
            bodyJson=NationalEmission.Json().Serialize(invalidResponses[i]);
            bool rejectedEnvelope=false;
            try{Execute(r,cert,false).GetAwaiter().GetResult();}catch{rejectedEnvelope=true;}
            if(!rejectedEnvelope)throw new Exception("Invalid query envelope accepted");
        }}
    finally{NationalEmission.testTransport=null;}
}
}}
