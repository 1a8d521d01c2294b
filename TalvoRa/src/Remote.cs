/*
 * Sends JSON bodies by POST to one of three HTTPS endpoints and returns the response text. It also
 * keeps a per-user JSON file that maps a CNPJ string to a thumbprint. Post picks the path from its
 * two flags, with cancellation taking precedence over emission. It limits the total wait with a
 * timer, limits the response size according to the emission flag, and turns any non-200 reply into
 * RemoteError. Remembered, Forget and Remember all read the file through Load, and the last two
 * rewrite the whole file on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalvoRa
{
    public static class Remote
    {
        public static async Task<string> Post(object body, bool emission = false, bool cancellation = false)
        {
            Timer deadline = null;
            try
            {
                // This is a process-wide setting, so it applies to every later WebRequest in the
                // process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(
                    "https://portal.example" + (cancellation
                        ? "/api/national-cancellations/local"
                        : emission ? "/api/national-emissions/local" : "/api/certificate-connector/local"));
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                // A 3xx reply is not followed; it reaches the status check below and is raised as
                // RemoteError.
                request.AllowAutoRedirect = false;
                request.Timeout = 20000;
                request.ReadWriteTimeout = 20000;
                // Timeout and ReadWriteTimeout each cover a single step. This timer aborts the
                // request once 30 seconds have passed across writing and reading, which makes the
                // pending call throw. The finally block disposes it.
                deadline = new Timer(delegate
                {
                    request.Abort();
                }, null, 30000, Timeout.Infinite);
                var encoding = Encoding.UTF8;
                var serializer = new JavaScriptSerializer();
                // If the serialized body is longer than this many characters, Serialize throws
                // before anything is sent.
                serializer.MaxJsonLength = 4500000;
                var content = encoding.GetBytes(serializer.Serialize(body));
                request.ContentLength = content.Length;
                using (var stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(content, 0, content.Length);
                }
                HttpWebResponse httpResponse;
                try
                {
                    httpResponse = (HttpWebResponse)(await request.GetResponseAsync());
                }
                catch (WebException exception)
                {
                    // Error statuses such as 4xx and 5xx arrive as a WebException that carries the
                    // response, so its body is kept and read below. Failures with no response are
                    // rethrown.
                    httpResponse = exception.Response as HttpWebResponse;
                    if (httpResponse == null) throw;
                }
                using (var response = httpResponse)
                using (var source = response.GetResponseStream())
                using (var result = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // The limit is 1,500,000 bytes for emission and 40,000 bytes otherwise,
                        // and it is checked before writing. For example, with 38,000 bytes held, a
                        // 4,096-byte read gives 42,096, which is over 40,000, so the call throws.
                        if (result.Length + read > (emission ? 1500000 : 40000))
                            throw new Exception("Resposta maior que o permitido.");
                        result.Write(buffer, 0, read);
                    }
                    var text = Encoding.UTF8.GetString(result.ToArray());
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var message = "Reabra a solicitação pelo Gestor.";
                        try
                        {
                            // If the body is not JSON, the generic message is kept. An "error"
                            // value is used only when it is a string, and it goes through
                            // EmissionDiagnostics.SafeText first.
                            var error = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                            object value;
                            if (error != null && error.TryGetValue("error", out value) && value is string)
                                message = EmissionDiagnostics.SafeText((string)value);
                        }
                        catch { }
                        throw new RemoteError("Gestor — HTTP " + (int)response.StatusCode + ". " + message);
                    }
                    return text;
                }
            }
            finally
            {
                if (deadline != null) deadline.Dispose();
            }
        }
        static string Preferences()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAREVIO Conector", "certificados.json");
        }
        static Dictionary<string, string> Load()
        {
            try
            {
                var file = Preferences();
                // A missing file, a file over 40,000 bytes, or any read or parse failure yields an
                // empty map.
                if (!File.Exists(file) || new FileInfo(file).Length > 40000) return new Dictionary<string, string>();
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }
        public static string Remembered(string cnpj)
        {
            var all = Load();
            // An unknown CNPJ returns an empty string, not null.
            return all.ContainsKey(cnpj) ? all[cnpj] : "";
        }
        public static void Forget(string cnpj)
        {
            // Any failure is replaced by a generic exception, and the original cause is lost.
            try
            {
                var all = Load();
                all.Remove(cnpj);
                var file = Preferences();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(all));
            }
            catch { throw new Exception("Não foi possível remover a escolha salva."); }
        }
        public static void Remember(string cnpj, string thumbprint)
        {
            // Unlike Forget, failures here are silently ignored.
            try
            {
                // When Load returned an empty map because the file was oversized or unreadable,
                // the rewrite keeps only this entry.
                var all = Load();
                all[cnpj] = thumbprint;
                var file = Preferences();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(all));
            }
            catch { }
        }
    }
}
