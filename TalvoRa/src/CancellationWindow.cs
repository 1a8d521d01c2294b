/*
 * Parses a launch link and drives one NFS-e cancellation through a window. When the window is
 * shown, it fetches and validates the pending request and lists the local certificates. On
 * confirmation, it posts a proof built from the request's challenge, runs the cancellation, and
 * posts the result back with a second proof. The busy flag serializes these steps and blocks
 * closing mid-operation. The request's state decides whether the button sends or only queries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TalvoRa
{
  /// <summary>
  /// The emission window shows this exception's message directly instead of its generic failure
  /// text.
  /// </summary>
  public class RemoteError:Exception
  {
    public RemoteError(string message):base(message)
    {
    }
  }
  /// <summary>
  /// Parts of a launch link: the operation mode, the request id, and the token sent alongside the
  /// id on every remote call shown here.
  /// </summary>
  public class Launch
  {
    public string Id;
    public string Token;
    public string Mode;
    public static Launch Parse(string input)
    {
      // Accepts only the exact link shape: one of three modes, a 36-character lowercase
      // hex-and-dash id and a 64-character lowercase hex token, with an optional trailing slash. A
      // null input becomes empty and fails the match.
      var m=Regex.Match(input??"","^lmrnfse://(certificate|emit|cancel)/([a-f0-9-]{36})/([a-f0-9]{64})/?$",RegexOptions.CultureInvariant);
      Guid id;
      // The pattern alone would admit 36 dashes as an id, so Guid.TryParse confirms the id is a
      // real GUID before a Launch is returned.
      if(!m.Success||!Guid.TryParse(m.Groups[2].Value,out id))throw new Exception("Link do conector inválido. Inicie pelo Gestor.");
      return new Launch{Mode=m.Groups[1].Value,Id=m.Groups[2].Value,Token=m.Groups[3].Value};
    }
  }
  public class CancellationWindow:Form
  {
    private readonly Launch launch;
    /// <summary>
    /// Null until the Shown handler loads the request; Confirm returns early while it is null.
    /// </summary>
    private CancellationRequest pending;
    private readonly ComboBox certificates=new ComboBox();
    private readonly TextBox summary=new TextBox();
    private readonly Label status=new Label();
    private readonly Button send=new Button();
    /// <summary>
    /// Index-aligned with the combo box items, so the selected index picks the certificate; this
    /// window disposes them when it closes.
    /// </summary>
    private List<X509Certificate2> items=new List<X509Certificate2>();
    /// <summary>
    /// True while Confirm is awaiting; it blocks re-entry and closing.
    /// </summary>
    private bool busy;
    public CancellationWindow(Launch link)
    {
      launch=link;
      Text="DRAREVIO — cancelamento de NFS-e · "+Product.Version();
      Size=new Size(760,650);
      StartPosition=FormStartPosition.CenterParent;
      var page=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=4,ColumnCount=1};
      page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      page.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
      page.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
      page.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
      summary.Multiline=true;summary.ReadOnly=true;summary.ScrollBars=ScrollBars.Vertical;summary.Dock=DockStyle.Fill;page.Controls.Add(summary);
      certificates.DropDownStyle=ComboBoxStyle.DropDownList;certificates.Dock=DockStyle.Fill;page.Controls.Add(certificates);
      send.Text="Confirmar cancelamento";send.Enabled=false;send.Dock=DockStyle.Fill;send.Click+=async(s,e)=>await Confirm();page.Controls.Add(send);
      status.Dock=DockStyle.Fill;page.Controls.Add(status);
      Controls.Add(page);
      // Any failure while fetching, validating or listing certificates lands in the catch, and the
      // send button stays disabled.
      Shown+=async(s,e)=>
      {
        try
        {
          string raw=await Remote.Post(new {operation="request",id=launch.Id,token=launch.Token},true,true);
          // The JSON reply is mapped field by field onto CancellationRequest.
          pending=NationalEmission.Json().Deserialize<CancellationRequest>(raw);
          // Validation against the launch runs before anything from the request is displayed.
          NationalCancellation.Validate(pending,launch);
          summary.Text=(NationalCancellation.EnvironmentOf(pending)=="production"?"CANCELAMENTO EM PRODUÇÃO — COM VALIDADE FISCAL":"CANCELAMENTO EM HOMOLOGAÇÃO — SEM VALIDADE FISCAL")+"\r\n\r\nEmpresa: "+pending.company+"\r\nCNPJ: "+pending.cnpj+"\r\nNFS-e: "+pending.number+"\r\nTomador: "+pending.customer+"\r\nChave: "+pending.key+"\r\nMotivo: "+pending.reason+"\r\nJustificativa: "+pending.justification+"\r\n\r\nO status somente será alterado após o aceite do governo.";
          items=Core.Certificates();
          foreach(X509Certificate2 item in items)certificates.Items.Add(item.GetNameInfo(X509NameType.SimpleName,false)+" · "+item.NotAfter.ToString("dd/MM/yyyy"));
          if(items.Count>0)certificates.SelectedIndex=0;
          // A request already rejected or cancelled cannot be acted on, and with no certificate
          // there is nothing to build a proof with.
          send.Enabled=items.Count>0&&pending.state!="rejected"&&pending.state!="cancelled";
          // Only the prepared state is offered for sending; any other enabled state, such as
          // unknown, turns the button into a query.
          send.Text=pending.state=="prepared"?(NationalCancellation.EnvironmentOf(pending)=="production"?"Confirmar cancelamento em PRODUÇÃO":"Confirmar cancelamento de TESTE"):"Consultar cancelamento (sem reenviar)";
        }
        catch{status.Text="Não foi possível carregar o pedido. Reabra pelo Gestor.";}
      };
      // Closing is refused while an operation is in flight, so its result can still be posted
      // back.
      FormClosing+=(s,e)=>{if(busy){e.Cancel=true;status.Text="Aguarde o retorno antes de fechar.";}};
      FormClosed+=(s,e)=>{foreach(X509Certificate2 item in items)item.Dispose();};
    }
    async Task Confirm()
    {
      // Ignores clicks while busy, before the request has loaded, or with no certificate selected.
      if(busy||pending==null||certificates.SelectedIndex<0)return;
      if(MessageBox.Show(this,(NationalCancellation.EnvironmentOf(pending)=="production"?"Confirma o CANCELAMENTO em PRODUÇÃO, com validade fiscal?\nNFS-e ":"Confirma a operação de CANCELAMENTO em HOMOLOGAÇÃO?\nNFS-e ")+pending.number+"\n"+pending.justification,"Confirmar cancelamento de NFS-e",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
      // Controls are locked before the first await, so a second click or a certificate change
      // cannot interleave.
      busy=true;send.Enabled=false;certificates.Enabled=false;
      try
      {
        // Revalidates right before sending, because the request was loaded earlier when the window
        // was shown.
        NationalCancellation.Validate(pending,launch);
        X509Certificate2 certificate=items[certificates.SelectedIndex];
        status.Text="Aguardando certificado e autorizador. Informe o PIN somente ao driver.";
        // The begin call carries a proof built from the link id, the request's challenge and the
        // chosen certificate; its reply says whether sending is allowed.
        string prepared=await Remote.Post(new{operation="begin",id=launch.Id,token=launch.Token,proof=NationalEmission.Proof(launch.Id,pending.challenge,certificate)},true,true);
        Dictionary<string,object> check=NationalEmission.Json().Deserialize<Dictionary<string,object>>(prepared);
        // A missing canSend key counts as false; otherwise the value is converted to bool.
        bool canSend=check.ContainsKey("canSend")&&Convert.ToBoolean(check["canSend"]);
        CancellationResult result;
        // Diagnostics start after the begin call, so the log covers the cancellation itself and
        // any failure it raises.
        var diagnostic=EmissionDiagnostics.Begin();
        try
        {
          result=await NationalCancellation.Execute(pending,certificate,canSend);
        }
        catch(Exception ex)
        {
          // A thrown cancellation still yields a result with the default status unknown and empty
          // XML, so the complete call below still runs.
          result=new CancellationResult{message="A comunicação ou a validação não foi concluída. Consulte o mesmo pedido pelo Gestor."+EmissionDiagnostics.Failure(diagnostic,ex)};
        }
        // The proof text joins a fixed label, the id, status, XML hash and message with newlines;
        // changing any part or its order changes the proof.
        string callbackProof="DRAREVIO cancelamento retorno v1\n"+launch.Id+"\n"+result.status+"\n"+NationalEmission.Hash(result.xml)+"\n"+result.message;
        await Remote.Post(new{operation="complete",id=launch.Id,token=launch.Token,status=result.status,xml=result.xml,message=result.message,proof=NationalEmission.Proof(launch.Id,callbackProof,certificate)},true,true);
        // The reported status becomes the request state, which the finally block reads.
        pending.state=result.status;
        status.Text=result.message+(diagnostic.File==null?"":" Log local: "+diagnostic.File)+(diagnostic.EventFile==null?"":" XML do retorno salvo na mesma pasta: "+diagnostic.EventFile);
      }
      catch
      {
        // If any step, including the complete call, fails, the outcome is treated as unknown.
        pending.state="unknown";
        status.Text="Não foi possível registrar o retorno. Reabra a consulta pelo Gestor. Não repita o envio.";
      }
      finally
      {
        // Only an unknown state re-enables the button, and then only as a query. For example, a
        // thrown cancellation gives status unknown and the user can query again, while any other
        // status leaves the button disabled.
        busy=false;certificates.Enabled=true;send.Text="Consultar cancelamento (sem reenviar)";send.Enabled=pending.state=="unknown";
      }
    }
  }
}
