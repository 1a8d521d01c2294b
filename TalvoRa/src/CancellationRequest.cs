/*
 * Plain data holders for a cancellation request loaded from the remote side and the result posted
 * back.
 */
namespace TalvoRa {
 public class CancellationRequest { public int version; public string environment, requestId, origin, company, cnpj, xml, key, challenge, state, number, customer, reason, justification; public long expires; }
 public class CancellationResult { public string status = "unknown", xml = "", message = ""; }
}
