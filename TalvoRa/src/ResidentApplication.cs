/*
 * Keeps a single resident instance per user, session and mode. The first process takes a named
 * mutex, shows a window and runs a background named-pipe listener, while later processes send
 * their request through the pipe and exit. Each message is a 4-byte length prefix followed by
 * UTF-8 text, and the listener answers with one byte of value 1. Received requests run on the UI
 * thread through BeginInvoke. When a report path is given, a hidden test run starts the executable
 * again with --resident-test and records the delivered probe, or exits after 12 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalvoRa
{
    public class ResidentApplication
    {
        /// <summary>
        /// Report path; a non-null value switches Run into test mode and is also hashed into the
        /// mutex and pipe name, so test runs never share a name with the real resident.
        /// </summary>
        private readonly string testReport;

        public ResidentApplication(string report = null)
        {
            testReport = report;
        }

        /// <summary>
        /// Accepts no arguments or exactly one. "--background" passes unchanged, and any other
        /// argument goes to Launch.Parse, whose exceptions propagate to the caller.
        /// </summary>
        public static void ValidateArguments(string[] args)
        {
            if (args.Length == 0) return;
            if (args.Length != 1) throw new Exception("Argumentos inválidos.");
            if (args[0] != "--background") Launch.Parse(args[0]);
        }

        /// <summary>
        /// Builds the name as the SHA-256 of "&lt;user SID&gt;:&lt;session id&gt;:resident" or
        /// ":test:&lt;report&gt;", rendered as 64 upper-case hex digits after removing
        /// BitConverter's dashes. Each user, session and test report therefore gets its own mutex
        /// and pipe.
        /// </summary>
        private static string Identity(string report)
        {
            using (var digest = SHA256.Create())
            {
                string source = WindowsIdentity.GetCurrent().User.Value + ":" + Process.GetCurrentProcess().SessionId +
                    (report == null ? ":resident" : ":test:" + report);
                return "DRAREVIOConector-" + BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
            }
        }
        /// <summary>
        /// Runs before the acknowledgement is written, so a throw here drops the connection and the
        /// sender times out. Test mode accepts only "probe".
        /// </summary>
        private static void ValidateMessage(string message, bool test)
        {
            if (test) { if (message != "probe") throw new Exception("Invalid probe"); return; }
            if (message != "show" && message != "background") Launch.Parse(message);
        }
        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops until count bytes arrive. A
        /// zero-byte read means the peer closed early.
        /// </summary>
        private static async Task<byte[]> ReadExact(Stream stream, int count, CancellationToken token)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset, token);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Client side of the protocol. Both ends use BitConverter, so the prefix has the same byte
        /// order on each. If there is no connection or no ack byte of 1 within 4 seconds each, the
        /// method throws IOException.
        /// </summary>
        private static void Send(string pipeName, string message)
        {
            // Identification lets the server identify the client but not act as it.
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                pipe.Connect(4000);
                var bytes = Encoding.UTF8.GetBytes(message);
                var length = BitConverter.GetBytes(bytes.Length);
                pipe.Write(length, 0, 4); pipe.Write(bytes, 0, bytes.Length); pipe.Flush();
                var ack = new byte[1];
                var read = pipe.ReadAsync(ack, 0, 1);
                if (!read.Wait(4000) || read.Result != 1 || ack[0] != 1) throw new IOException("Conector ocupado. Tente novamente.");
            }
        }

        /// <summary>
        /// Maps the arguments to one message: test gives "probe", no arguments gives "show",
        /// "--background" gives "background", and anything else is passed through raw.
        /// </summary>
        public void Run(string[] args)
        {
            bool test = testReport != null;
            if (!test) ValidateArguments(args);
            string message = test ? "probe" : args.Length == 0 ? "show" :
                (args[0] == "--background" ? "background" : args[0]);
            string name = Identity(testReport);
            // With initiallyOwned true, created is false when another process already holds the
            // session-local name, so the request is forwarded and this process returns.
            using (var mutex = new Mutex(true, @"Local\" + name, out bool created))
            {
                if (!created) { Send(name, message); return; }
                try
                {
                    bool background = test || message == "background";
                    // Only a raw launch argument is parsed here; "show" and "background" start
                    // without an initial launch.
                    Launch initial = !test && message != "show" && message != "background" ? Launch.Parse(message) : null;
                    using (var window = new Window(initial, test, true, background))
                    using (var cancel = new CancellationTokenSource())
                    {
                        if (test) { window.Opacity = 0; window.ShowInTaskbar = false; }
                        // Reading Handle creates the window handle now, because the listener's
                        // BeginInvoke needs one and may run before Application.Run.
                        IntPtr ownedHandle = window.Handle;
                        var security = new PipeSecurity();
                        // Drops inherited rules, then denies network logons and allows only the
                        // current user.
                        security.SetAccessRuleProtection(true, false);
                        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                        var listener = Task.Run(async () =>
                        {
                        while (!cancel.IsCancellationRequested)
                        {
                            try
                            {
                                // Allows one server instance at a time; a new pipe is created on
                                // each loop pass after the previous client is handled.
                                using (var pipe = new NamedPipeServerStream(
                                    name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                                    PipeOptions.Asynchronous, 4096, 4096, security))
                                {
                                    await pipe.WaitForConnectionAsync(cancel.Token);
                                    using (var accepted = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
                                    {
                                        // The whole request must finish within 5 seconds.
                                        // Disposing the pipe on cancel aborts reads that are
                                        // stuck, and the catches below treat the result as a
                                        // dropped client.
                                        accepted.CancelAfter(5000);
                                        using (accepted.Token.Register(() => pipe.Dispose()))
                                        {
                                            var prefix = await ReadExact(pipe, 4, accepted.Token);
                                            int length = BitConverter.ToInt32(prefix, 0);
                                            // A length outside 1 to 512, for example 0 or a
                                            // negative value read from a bad prefix, closes the
                                            // pipe with no ack.
                                            if (length >= 1 && length <= 512)
                                            {
                                                var request = Encoding.UTF8.GetString(await ReadExact(pipe, length, accepted.Token));
                                                ValidateMessage(request, test);
                                                // The ack goes out before any UI work, so the sender
                                                // returns without waiting for the window.
                                                await pipe.WriteAsync(new byte[] { 1 }, 0, 1, accepted.Token);
                                                if (!cancel.IsCancellationRequested && !window.IsDisposed)
                                                    window.BeginInvoke((Action)(async () =>
                                                    {
                                                        try
                                                        {
                                                            if (test)
                                                            {
                                                                // Records whether the hidden window became visible,
                                                                // then ends the test run.
                                                                File.WriteAllText(testReport, "PASS: second process delivered to resident; background visible=" + window.Visible);
                                                                window.ExitConnector();
                                                                return;
                                                            }
                                                            if (request == "show") window.ShowWindow();
                                                            else if (request != "background")
                                                                await window.ReceiveLaunch(Launch.Parse(request));
                                                        }
                                                        catch { if (!window.IsDisposed) MessageBox.Show(window, "Não foi possível abrir o pedido. Tente novamente no Gestor.", "DRAREVIO Conector"); }
                                                    }));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (OperationCanceledException) { if (cancel.IsCancellationRequested) break; }
                            catch (ObjectDisposedException) { if (cancel.IsCancellationRequested) break; }
                            catch (IOException) { if (cancel.IsCancellationRequested) break; }
                            catch (ArgumentException) { }
                            catch (InvalidOperationException) { if (cancel.IsCancellationRequested) break; }
                            catch (Exception) { if (cancel.IsCancellationRequested) break; }
                            // A short pause before re-creating the pipe keeps repeated failures
                            // from spinning. The loop stops on errors only after cancellation.
                            await Task.Delay(100);
                        }
                        });
                        var probe = test ? new System.Windows.Forms.Timer { Interval = 500 } : null;
                        System.Windows.Forms.Timer timeout = null;
                        // After 500 ms, a second copy is started once with the quoted report path.
                        // The 12-second timer ends the run if no probe is delivered.
                        if (probe != null) { probe.Tick += (sender, e) => { probe.Stop(); Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--resident-test \"" + testReport + "\"") { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }); }; probe.Start(); timeout = new System.Windows.Forms.Timer { Interval = 12000 }; timeout.Tick += (sender, e) => window.ExitConnector(); timeout.Start(); }
                        // Blocks until the window closes. It then stops the listener, disposes the
                        // timers and waits up to 1.5 seconds for the listener to finish.
                        try { Application.Run(window); }
                        finally { cancel.Cancel(); if (probe != null) probe.Dispose(); if (timeout != null) timeout.Dispose(); try { listener.Wait(1500); } catch { } }
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
