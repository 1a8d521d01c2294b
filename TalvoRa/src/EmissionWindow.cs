/*
 * Drives one NFS-e emission through a window. It loads and validates the request and lists the
 * certificates. On confirmation, it posts a challenge proof, runs the emission, and posts the
 * result back with a proof over its XML, PDF and message. Remote calls here use action keys and
 * pass false as the last argument, where the cancellation window uses operation keys and true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace TalvoRa {
 public class EmissionWindow : Form {
  /// <summary>
  /// pending stays null until the Shown handler loads it; Confirm checks this.
  /// </summary>
  readonly Launch launch; EmissionRequest pending;
  readonly ComboBox certificates=new ComboBox(); readonly TextBox summary=new TextBox(); readonly Label status=new Label(); readonly Button send=new Button();
  /// <summary>
  /// items is index-aligned with the combo box, and busy blocks re-entry and closing.
  /// </summary>
  List<X509Certificate2> items=new List<X509Certificate2>(); bool busy;
  /// <summary>
  /// The button starts disabled with a test-send label; the Shown handler adjusts both.
  /// </summary>
  public EmissionWindow(Launch link){launch=link;Text="DRAREVIO — transmissão NFS-e · "+Product.Version();Size=new Size(760,650);StartPosition=FormStartPosition.CenterParent;
   var table=new TableLayoutPanel(){Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=4,ColumnCount=1};
   table.RowStyles.Add(new RowStyle(SizeType.Percent,100));table.RowStyles.Add(new RowStyle(SizeType.Absolute,50));table.RowStyles.Add(new RowStyle(SizeType.Absolute,60));table.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
   summary.Multiline=true;summary.ReadOnly=true;summary.ScrollBars=ScrollBars.Vertical;summary.Dock=DockStyle.Fill;table.Controls.Add(summary);
   certificates.DropDownStyle=ComboBoxStyle.DropDownList;certificates.Dock=DockStyle.Fill;table.Controls.Add(certificates);
   send.Text="Confirmar envio de TESTE ao governo";send.Enabled=false;send.Dock=DockStyle.Fill;send.Click+=async(s,e)=>await Confirm();table.Controls.Add(send);
   status.Dock=DockStyle.Fill;table.Controls.Add(status);Controls.Add(table);
   // Fetches the request by id and token; it is validated before anything is shown.
   Shown+=async(s,e)=>{try{string json=await Remote.Post(new{action="request",id=launch.Id,token=launch.Token},true,false);pending=NationalEmission.Json().Deserialize<EmissionRequest>(json);
     // The summary shows the value formatted with two decimals and the whole DPS XML for review.
     NationalEmission.Validate(pending,launch);summary.Text=(NationalEmission.EnvironmentOf(pending)=="production"?"PRODUÇÃO — NOTA COM VALIDADE FISCAL":"HOMOLOGAÇÃO — SEM VALIDADE FISCAL")+"\r\n\r\nEmpresa: "+pending.company+"\r\nCNPJ: "+pending.cnpj+"\r\nTomador: "+pending.customer+"\r\nValor: "+pending.value.ToString("N2")+"\r\nCompetência: "+pending.competence+"\r\nDPS: "+pending.dpsId+"\r\n\r\n"+pending.xml;
    // A rejected request keeps the button disabled; any state other than prepared turns it into a
    // query.
    items=Core.Certificates();foreach(var item in items)certificates.Items.Add(item.GetNameInfo(X509NameType.SimpleName,false)+" · "+item.NotAfter.ToString("dd/MM/yyyy"));if(items.Count>0)certificates.SelectedIndex=0;send.Enabled=items.Count>0 && pending.state!="rejected";if(pending.state!="prepared")send.Text="Consultar retorno da DPS (sem reenviar)";
    }catch(Exception err){status.Text=err is RemoteError?err.Message:"Não foi possível carregar o pedido. Reabra a solicitação pelo Gestor.";}};
   // Refuses to close while busy, and disposes the certificates it loaded once closed.
   FormClosing+=(s,e)=>{if(busy){e.Cancel=true;status.Text="Aguarde o retorno da operação antes de fechar.";}};FormClosed+=(s,e)=>{foreach(var item in items)item.Dispose();};}
  async Task Confirm(){if(busy||pending==null||certificates.SelectedIndex<0)return;
   // Nothing is locked unless the user answers Yes to the environment prompt.
   if(MessageBox.Show(this,NationalEmission.EnvironmentOf(pending)=="production"?"Confirma a operação em PRODUÇÃO? O envio poderá emitir uma NFS-e com validade fiscal.":"Confirma a operação em HOMOLOGAÇÃO, sem validade fiscal?","Confirmar ambiente e operação",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;busy=true;send.Enabled=false;certificates.Enabled=false;
   // diagnostics stays null until after the begin call; the outer catch never reads it.
   EmissionDiagnostics.Context diagnostics=null;try{try{NationalEmission.Validate(pending,launch);
     var certificate=items[certificates.SelectedIndex];status.Text="Aguardando certificado e autorizador. Informe o PIN somente ao driver.";
     // The begin proof is built from the link id, the request's challenge and the chosen
     // certificate.
     string authority=await Remote.Post(new{action="begin",id=launch.Id,token=launch.Token,proof=NationalEmission.Proof(launch.Id,pending.challenge,certificate)},true,false);
     // A missing canSend key means false.
     var received=NationalEmission.Json().Deserialize<Dictionary<string,object>>(authority);bool canSend=received.ContainsKey("canSend")&&Convert.ToBoolean(received["canSend"]);
     diagnostics=EmissionDiagnostics.Begin();
     // A thrown emission becomes a result whose status keeps its default and whose message points
     // back to the same DPS, so the complete call still runs.
     EmissionResult result;try{result=await NationalEmission.Execute(pending,certificate,canSend);}catch(Exception exception){result=new EmissionResult(){message="A comunicação ou a validação não foi concluída. "+EmissionDiagnostics.ContextMessage(diagnostics)+" Consulte a mesma DPS; não gere outra."+EmissionDiagnostics.Failure(diagnostics,exception)};}
     // Compared with the cancellation format, this adds a PDF hash after the XML hash; the field
     // order determines the proof.
     string callbackProof="DRAREVIO NFS-e retorno v1\n"+launch.Id+"\n"+result.status+"\n"+NationalEmission.Hash(result.xml)+"\n"+NationalEmission.Hash(result.pdf)+"\n"+result.message;
     await Remote.Post(new{action="complete",id=launch.Id,token=launch.Token,status=result.status,xml=result.xml,pdf=result.pdf,message=result.message,proof=NationalEmission.Proof(launch.Id,callbackProof,certificate)},true,false);
     // After a completed round, the button text always switches to a query, and the finally block
     // enables it only for an unknown state.
     status.Text=result.message+(diagnostics.File==null?"":" Log local: "+diagnostics.File);pending.state=result.status;send.Text="Consultar retorno (sem reenviar)";
    }catch(Exception err){status.Text=(err is RemoteError?err.Message+" ":"")+"Não foi possível concluir o registro. Reabra a consulta da MESMA DPS pelo Gestor. Nenhum reenvio automático será realizado.";pending.state="unknown";}
   }finally{busy=false;certificates.Enabled=true;send.Enabled=pending.state=="unknown";}}}
}
