/*
 * Checks a signing-test request, signs its message with a chosen certificate's RSA private key and
 * returns the result as JSON. Validate rejects any request whose fields or seven-line message do
 * not match the expected layout, and Respond calls it first. Respond then checks the certificate,
 * signs with SHA-256 and PKCS#1 v1.5 padding, and verifies the signature with the public key
 * before serializing. Certificates lists candidate signing certificates from the personal stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace TalvoRa {
public class Request { public int version { get; set; } public string requestId { get; set; } public string origin { get; set; } public string company { get; set; } public string cnpj { get; set; } public long expires { get; set; } public string message { get; set; } }
public static class Core {
 public const string Origin = "https://gestor.example";
 /// <summary>
 /// Whole Unix seconds, with the fraction truncated by the cast.
 /// </summary>
 public static long Now(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;}
 public static void Validate(Request r){
  Guid g;
  // The expiry must lie in the future and no more than 960 seconds ahead. With Now at 1000, an
  // expiry of 1960 passes and 1961 fails.
  if(r==null||r.version!=1||r.origin!=Origin||!Guid.TryParse(r.requestId,out g)||r.expires<=Now()||r.expires>Now()+960||string.IsNullOrWhiteSpace(r.company)||r.company.Length>200||!Regex.IsMatch(r.cnpj??"","^[A-Z0-9]{12}[0-9]{2}$"))throw new Exception("Teste inválido ou vencido. Gere outro no Gestor.");
  var p=(r.message??"").Split('\n');
  // A trailing newline yields eight parts and fails. The challenge line needs exactly 64 lowercase
  // hex characters.
  if(p.Length!=7||p[0]!="DRAREVIO Gestor NFSe - teste de assinatura v1"||p[1]!=Origin||p[2]!="Empresa: "+r.cnpj||p[3]!="Solicitacao: "+r.requestId||p[4]!="Expira: "+r.expires||!Regex.IsMatch(p[5],"^Desafio: [a-f0-9]{64}$")||p[6]!="Este teste nao emite nota nem autoriza representacao fiscal.")throw new Exception("O conteúdo não é um teste de assinatura do Gestor.");
 }
 public static string Respond(Request r,X509Certificate2 cert){
  Validate(r);
  if(!cert.HasPrivateKey||cert.NotAfter.ToUniversalTime()<=DateTime.UtcNow||cert.NotBefore.ToUniversalTime()>DateTime.UtcNow)throw new Exception("Certificado sem chave privada ou fora da validade.");
  using(var priv=cert.GetRSAPrivateKey()){
   if(priv==null||priv.KeySize<2048)throw new Exception("Selecione um certificado RSA de pelo menos 2048 bits.");
   byte[] bytes=Encoding.UTF8.GetBytes(r.message),sig=priv.SignData(bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
   // Checking the signature with the certificate's public key confirms that the private key
   // matches before anything is returned.
   using(var pub=cert.GetRSAPublicKey()){if(!pub.VerifyData(bytes,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new Exception("Não foi possível conferir a assinatura local.");}
   return new JavaScriptSerializer().Serialize(new{version=1,requestId=r.requestId,certificateDer=Convert.ToBase64String(cert.RawData),signatureBase64=Convert.ToBase64String(sig)});}
 }
 public static List<X509Certificate2> Certificates(){
  var list=new List<X509Certificate2>();
  // CurrentUser is scanned first, so when both stores hold a certificate with the same thumbprint,
  // its copy is kept.
  foreach(var loc in new[]{StoreLocation.CurrentUser,StoreLocation.LocalMachine})using(var store=new X509Store(StoreName.My,loc)){
   // Rejected certificates are disposed, and the kept ones pass to the caller. A store that fails
   // to open is skipped. A certificate without a key-usage extension is accepted.
   try{store.Open(OpenFlags.OpenExistingOnly);foreach(var cert in store.Certificates){if(!cert.HasPrivateKey||cert.NotBefore>DateTime.Now||cert.NotAfter<=DateTime.Now||list.Any(x=>x.Thumbprint==cert.Thumbprint)){cert.Dispose();continue;}if(cert.PublicKey.Oid.Value!="1.2.840.113549.1.1.1"){cert.Dispose();continue;}var ku=cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();if(ku!=null&&(ku.KeyUsages&X509KeyUsageFlags.DigitalSignature)==0){cert.Dispose();continue;}if(cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(x=>x.CertificateAuthority)){cert.Dispose();continue;}list.Add(cert);}}catch(CryptographicException){}
  }
  return list;
 }
}
}
