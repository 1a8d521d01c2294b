/*
 * Installs, upgrades and removes a per-user connector from a zip embedded in the running
 * executable, without administrator rights. Main acts on a single argument: with no argument it
 * shows a WinForms dialog, while --upgrade, --uninstall, --remove and --self-test run without one.
 * Install and Remove both first reject reparse points in the target folders and installed files
 * held open, then change files, shortcuts, a URL protocol key, an uninstall entry and the Run
 * value kept by StartupSettings. Uninstall reruns a temp copy with --remove, because the installed
 * Desinstalar.exe is itself locked by NotRunning and deleted by Remove.
 */
using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Reflection; using System.Runtime.InteropServices; using System.Windows.Forms; using Microsoft.Win32; using TalvoRa;

namespace DralaTra
{
internal static class Setup
{
    private const string Product="DRAREVIO Conector";private const string Version="0.6.6";
    /// <summary>
    /// Under LocalAppData, so every write here and in the HKCU keys below stays within the current
    /// user's profile.
    /// </summary>
    private static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","DRAREVIO Conector");
    private static readonly string Menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"DRAREVIO Conector");
    private static readonly string Desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"DRAREVIO Conector.lnk");
    private const string RegistryPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DRAREVIOConector";
    /// <summary>
    /// Every file the installer owns: the three zip entries plus its own copy. This list is the
    /// allow-list for extraction and the set used for lock checks, deletion and shortcut ownership.
    /// </summary>
    private static readonly string[] Files={"DRAREVIO-Conector.exe","DRAREVIO-Conector-x86.exe","LEIA-ME.txt","Desinstalar.exe"};
    /// <summary>
    /// Exit codes are 0 on success, 2 for an unknown argument, more than one argument, or --upgrade
    /// with no installed connector, and 1 after any exception is shown in a message box. --upgrade
    /// keeps earlier choices: the desktop shortcut only if it exists, startup only if the Run value
    /// already points at the installed exe. --uninstall returns right after launching the copy, so
    /// the installed process exits before Remove locks and deletes its file.
    /// </summary>
    [STAThread]static int Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);try{if(args.Length==1&&args[0]=="--self-test"){ValidatePackage();return 0;}if(args.Length==1&&args[0]=="--upgrade"){if(!File.Exists(Path.Combine(Folder,"DRAREVIO-Conector.exe")))return 2;Install(File.Exists(Desktop),StartupSettings.EnabledFor(Path.Combine(Folder,"DRAREVIO-Conector.exe")));return 0;}if(args.Length==1&&args[0]=="--uninstall"){var copy=Path.Combine(Path.GetTempPath(),"DRAREVIO-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Assembly.GetExecutingAssembly().Location,copy);Process.Start(new ProcessStartInfo(copy,"--remove"){UseShellExecute=false});return 0;}if(args.Length==1&&args[0]=="--remove"){Remove();return 0;}if(args.Length!=0)return 2;ShowInstaller();return 0;}catch(Exception e){MessageBox.Show("Não foi possível concluir. "+e.Message,Product,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
    /// <summary>
    /// Reads the whole embedded zip into memory on each call, and throws when the resource is
    /// absent.
    /// </summary>
    private static byte[] Resource(){using var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Connector.zip") ?? throw new Exception("Pacote ausente.");using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
    /// <summary>
    /// With exactly three entries and each of the three names found, the package can hold only
    /// those names. Each must be 1 to 2,000,000 bytes, so an empty or oversized file fails.
    /// </summary>
    private static void ValidatePackage(){using var archive=new ZipArchive(new MemoryStream(Resource()),ZipArchiveMode.Read);if(archive.Entries.Count!=3)throw new Exception("Pacote inesperado.");foreach(var name in new[]{"DRAREVIO-Conector.exe","DRAREVIO-Conector-x86.exe","LEIA-ME.txt"}){var entry=archive.GetEntry(name);if(entry==null||entry.Length<=0||entry.Length>2_000_000)throw new Exception("Arquivo inválido: "+name);}}
    /// <summary>
    /// Walks from the full path up to the drive root. Levels that don't exist yet are skipped, so a
    /// folder still to be created passes; any existing level that is a junction or symlink throws.
    /// </summary>
    private static void SafeFolder(string path){for(var current=new DirectoryInfo(Path.GetFullPath(path));current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("A pasta contém redirecionamento. Contate o suporte DRAREVIO.");}
    /// <summary>
    /// An exclusive read-write open fails with IOException when another process has the file open,
    /// such as the running connector, and that becomes the "quit first" message. Other errors, such
    /// as access denied, propagate unchanged. A missing folder means nothing can be running.
    /// </summary>
    private static void NotRunning(){if(!Directory.Exists(Folder))return;foreach(var name in Files){var file=Path.Combine(Folder,name);if(File.Exists(file)){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new Exception("Arquivo redirecionado não permitido.");try{using var _=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new Exception("No ícone DRAREVIO perto do relógio, escolha Sair do conector antes de instalar ou remover.");}}}}

    /// <summary>
    /// Install runs on the UI thread, so the button is disabled until it finishes and is re-enabled
    /// only on failure. A launch failure after a successful install only warns, since the files are
    /// already in place. Enter and Esc map to Instalar and Cancelar.
    /// </summary>
    private static void ShowInstaller(){var window=new Form{Text="Instalar "+Product+" — "+Version,ClientSize=new Size(620,405),StartPosition=FormStartPosition.CenterScreen,Font=new Font("Segoe UI",10),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};var title=new Label{Text="DRAREVIO Conector — A1 e A3",Font=new Font("Segoe UI",18,FontStyle.Bold),AutoSize=true,Location=new Point(24,24)};var subtitle=new Label{Text="Instalação somente para este usuário do Windows.\nNão exige administrador nem altera seus certificados.\n\nPasta de instalação:\n"+Folder,Location=new Point(24,78),Size=new Size(572,125)};var desktop=new CheckBox{Text="Criar atalho na área de trabalho",Checked=false,AutoSize=true,Location=new Point(24,215)};var start=new CheckBox{Text="Iniciar o conector agora, em segundo plano",Checked=true,AutoSize=true,Location=new Point(24,246)};var startup=new CheckBox{Text="Iniciar com o Windows, em segundo plano",Checked=true,AutoSize=true,Location=new Point(24,277)};var install=new Button{Text="Instalar",Location=new Point(360,342),Size=new Size(108,38)};var cancel=new Button{Text="Cancelar",Location=new Point(482,342),Size=new Size(108,38)};cancel.Click+=(s,e)=>window.Close();install.Click+=delegate{install.Enabled=false;try{Install(desktop.Checked,startup.Checked);MessageBox.Show(window,"Instalação concluída. Volte ao Gestor e clique em Conectar certificado. O conector fica no ícone perto do relógio. Escolha o certificado e confirme na janela; ela não fecha automaticamente.\n\nO A3 precisa do driver do fabricante; o A1 precisa estar importado no Windows. O envio de uma DPS depende da sua confirmação no Conector; produção tem validade fiscal.",Product);if(start.Checked)try{Process.Start(new ProcessStartInfo(Path.Combine(Folder,"DRAREVIO-Conector.exe"),"--background"){UseShellExecute=true,WorkingDirectory=Folder});}catch(Exception exception){MessageBox.Show(window,"O conector foi instalado, mas não pôde ser iniciado agora: "+exception.Message+"\nAbra-o pelo menu Iniciar.",Product,MessageBoxButtons.OK,MessageBoxIcon.Warning);}window.Close();}catch(Exception exception){MessageBox.Show(window,exception.Message,"Instalação não concluída",MessageBoxButtons.OK,MessageBoxIcon.Error);install.Enabled=true;}};window.Controls.AddRange(new Control[]{title,subtitle,desktop,start,startup,install,cancel});window.AcceptButton=install;window.CancelButton=cancel;Application.Run(window);}
    /// <summary>
    /// Late-bound COM; passing true makes a missing WScript.Shell registration throw rather than
    /// return null.
    /// </summary>
    private static object Shell(){return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));}
    /// <summary>
    /// Refuses to overwrite a .lnk that is a reparse point, then sets the properties by reflection.
    /// The working directory is always the install folder. Both COM objects are released after Save
    /// writes the file.
    /// </summary>
    private static void Shortcut(string file,string target,string arguments){if(File.Exists(file)&&(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new Exception("Atalho redirecionado não permitido.");object shell=Shell();object link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file});var type=link.GetType();type.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{target});type.InvokeMember("Arguments",BindingFlags.SetProperty,null,link,new object[]{arguments});type.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Folder});type.InvokeMember("Description",BindingFlags.SetProperty,null,link,new object[]{Product});type.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);}
    /// <summary>
    /// Quoting both the path and %1 makes Windows pass the whole URL as one argument. Remove
    /// compares against this exact string to decide whether the protocol key is still ours.
    /// </summary>
    private static string ProtocolCommand{get{return "\""+Path.Combine(Folder,"DRAREVIO-Conector.exe")+"\" \"%1\"";}}
    /// <summary>
    /// Every check runs before anything is written. Entries must be in Files and have no directory
    /// part, so a name like sub\x.exe cannot escape the folder. FileMode.Create truncates existing
    /// files, which is how an upgrade replaces them. SetFor with startup false clears the Run value
    /// only if it points at this exe. The lmrnfse scheme key and the uninstall entry are both under
    /// HKCU, and NoModify/NoRepair hide those buttons in Apps.
    /// </summary>
    private static void Install(bool desktop,bool startup){ValidatePackage();SafeFolder(Folder);SafeFolder(Menu);if(desktop)SafeFolder(Path.GetDirectoryName(Desktop));NotRunning();Directory.CreateDirectory(Folder);using(var archive=new ZipArchive(new MemoryStream(Resource()),ZipArchiveMode.Read)){foreach(var entry in archive.Entries){if(Array.IndexOf(Files,entry.FullName)<0||Path.GetFileName(entry.FullName)!=entry.FullName)throw new Exception("Caminho inválido no pacote.");string destination=Path.Combine(Folder,entry.FullName);using var source=entry.Open();using var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None);source.CopyTo(output);}}File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(Folder,"Desinstalar.exe"),true);Directory.CreateDirectory(Menu);Shortcut(Path.Combine(Menu,"DRAREVIO Conector.lnk"),Path.Combine(Folder,"DRAREVIO-Conector.exe"),"");Shortcut(Path.Combine(Menu,"DRAREVIO Conector (32 bits).lnk"),Path.Combine(Folder,"DRAREVIO-Conector-x86.exe"),"");Shortcut(Path.Combine(Menu,"Desinstalar DRAREVIO Conector.lnk"),Path.Combine(Folder,"Desinstalar.exe"),"--uninstall");if(desktop)Shortcut(Desktop,Path.Combine(Folder,"DRAREVIO-Conector.exe"),"");StartupSettings.SetFor(Path.Combine(Folder,"DRAREVIO-Conector.exe"),startup);using(var protocol=Registry.CurrentUser.CreateSubKey(@"Software\Classes\lmrnfse")){protocol.SetValue("","URL:DRAREVIO Conector");protocol.SetValue("URL Protocol","");using(var command=protocol.CreateSubKey(@"shell\open\command"))command.SetValue("",ProtocolCommand);}using(var uninstall=Registry.CurrentUser.CreateSubKey(RegistryPath)){uninstall.SetValue("DisplayName",Product);uninstall.SetValue("DisplayVersion",Version);uninstall.SetValue("Publisher","DRAREVIO Soluções");uninstall.SetValue("InstallLocation",Folder);uninstall.SetValue("DisplayIcon",Path.Combine(Folder,"DRAREVIO-Conector.exe"));uninstall.SetValue("UninstallString","\""+Path.Combine(Folder,"Desinstalar.exe")+"\" --uninstall");uninstall.SetValue("NoModify",1,RegistryValueKind.DWord);uninstall.SetValue("NoRepair",1,RegistryValueKind.DWord);}}
    /// <summary>
    /// Deletes a shortcut only when its target resolves, case-insensitively, to one of the owned
    /// files in the install folder. A user's shortcut of the same name that points elsewhere is
    /// kept, and a reparse-point .lnk is silently skipped.
    /// </summary>
    private static void RemoveShortcut(string path){if(!File.Exists(path))return;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return;object shell=Shell();object link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});string target=(string)link.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,link,null);Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);if(Array.Exists(Files,name=>string.Equals(Path.GetFullPath(target),Path.Combine(Folder,name),StringComparison.OrdinalIgnoreCase)))File.Delete(path);}
    /// <summary>
    /// Answering No returns before anything changes. Folders are deleted only when empty, so files
    /// a user added keep the folder. The Run value is cleared for both exes, but each SetFor
    /// removes it only if it matches that exe. The protocol key is deleted only while its command
    /// is still ours, and the false argument keeps DeleteSubKeyTree from throwing when a key is
    /// missing.
    /// </summary>
    private static void Remove(){if(MessageBox.Show("Remover o DRAREVIO Conector deste usuário?\nSeus certificados e arquivos de notas não serão alterados.","Desinstalar DRAREVIO Conector",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;SafeFolder(Folder);SafeFolder(Menu);SafeFolder(Path.GetDirectoryName(Desktop));NotRunning();RemoveShortcut(Desktop);foreach(var name in new[]{"DRAREVIO Conector.lnk","DRAREVIO Conector (32 bits).lnk","Desinstalar DRAREVIO Conector.lnk"})RemoveShortcut(Path.Combine(Menu,name));foreach(var name in Files){string file=Path.Combine(Folder,name);if(File.Exists(file))File.Delete(file);}if(Directory.Exists(Folder)&&Directory.GetFileSystemEntries(Folder).Length==0)Directory.Delete(Folder);if(Directory.Exists(Menu)&&Directory.GetFileSystemEntries(Menu).Length==0)Directory.Delete(Menu);StartupSettings.SetFor(Path.Combine(Folder,"DRAREVIO-Conector.exe"),false);StartupSettings.SetFor(Path.Combine(Folder,"DRAREVIO-Conector-x86.exe"),false);bool owned=false;using(var protocol=Registry.CurrentUser.OpenSubKey(@"Software\Classes\lmrnfse\shell\open\command"))owned=protocol!=null&&string.Equals(protocol.GetValue("") as string,ProtocolCommand,StringComparison.OrdinalIgnoreCase);if(owned)Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\lmrnfse",false);Registry.CurrentUser.DeleteSubKeyTree(RegistryPath,false);MessageBox.Show("Conector removido. Certificados e documentos foram preservados.",Product);}
}
}

namespace TalvoRa
{
/// <summary>
/// Manages one value under HKCU Run that starts an executable in background mode at logon.
/// </summary>
public static class StartupSettings
{
    private const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";private const string ValueName="DRAREVIOConector";
    /// <summary>
    /// For example, C:\x\app.exe gives "C:\x\app.exe" --background, with the path made absolute
    /// first.
    /// </summary>
    public static string Command(string executable){return "\""+Path.GetFullPath(executable)+"\" --background";}
    public static bool Enabled{get{return EnabledFor(Assembly.GetExecutingAssembly().Location);}}
    /// <summary>
    /// True only when the stored value equals this exe's command, ignoring case. A missing key,
    /// missing value or non-string value gives false.
    /// </summary>
    public static bool EnabledFor(string executable){using(var run=Registry.CurrentUser.OpenSubKey(RunKey))return run!=null&&string.Equals(run.GetValue(ValueName) as string,Command(executable),StringComparison.OrdinalIgnoreCase);}
    public static void Set(bool enabled){SetFor(Assembly.GetExecutingAssembly().Location,enabled);}
    /// <summary>
    /// Enabling overwrites whatever value is there. Disabling deletes it only when it is this exe's
    /// command, so disabling the x86 exe leaves a value that starts the 64-bit one.
    /// </summary>
    public static void SetFor(string executable,bool enabled){using(var run=Registry.CurrentUser.CreateSubKey(RunKey)){if(enabled)run.SetValue(ValueName,Command(executable));else if(string.Equals(run.GetValue(ValueName) as string,Command(executable),StringComparison.OrdinalIgnoreCase))run.DeleteValue(ValueName,false);}}
}
}
