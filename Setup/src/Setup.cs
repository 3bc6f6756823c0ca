/*
 * Installs a bundled program package into a per-user folder, from either a Windows Forms dialog or
 * a silent test command line. Install checks the requested folder and the hash of the WebView2
 * installer, and runs that installer only when no registered runtime is found. It then checks the
 * hash of the zip payload and extracts it into a staging sibling folder. The staging folder is
 * swapped in for the target, with the previous folder restored if the move fails. In normal mode,
 * shortcuts and an uninstall registry entry follow. The dialog runs Install on a worker thread and
 * feeds progress back through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Setup : Form {
 /// <summary>
 /// Expected SHA-256 values as hex, compared case-insensitively with the computed digests.
 /// </summary>
 const string Hash="163E143AC8122981F80B4D7394EFF0C2A0F35E6040415868B3E4666A23424D34";
 const string WebViewHash="9B0142E22E8DAA92855D746AE4D1E9EEEF561CCAF67D1DD452165C4AF3DF3191";
 /// <summary>
 /// Written into each installed folder. A later run accepts an existing folder only when its marker
 /// starts with "print-studio-pro|", so folders from any version of this marker can be replaced.
 /// </summary>
 const string Marker="print-studio-pro|29.6.2";
 Label message;ProgressBar progress;Button install;bool busy;
 static string DefaultTarget{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PrintStudioPro");}}
 Setup(){
   message=new Label{Left=24,Top=24,Width=510,Height=75,Text="Incluye Python, PDF, Word/Excel y OCR español/inglés.\r\nTambién incluye WebView2 de Microsoft para instalar sin Internet."};
   progress=new ProgressBar{Left=24,Top=112,Width=510,Height=24};
   install=new Button{Left=365,Top=158,Width=170,Height=36,Text="Instalar y abrir"};
   Text="Instalar Print Studio Pro";ClientSize=new System.Drawing.Size(560,218);FormBorderStyle=FormBorderStyle.FixedDialog;
   MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
   Controls.Add(message);Controls.Add(progress);Controls.Add(install);
   // Blocks closing the window while an install runs, so the worker thread is never left without a
   // form to report to.
   FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};
   install.Click+=async delegate{busy=true;install.Enabled=false;try{
    // The progress callback fires on the worker thread, so BeginInvoke moves the UI updates onto
    // the form's thread.
    await Task.Run(delegate{Install(DefaultTarget,false,delegate(int n){BeginInvoke(new Action(delegate{progress.Value=n;message.Text="Instalando el programa y sus componentes incluidos… "+n+" %";}));});});
    busy=false;MessageBox.Show("Instalación terminada. Se abrirá Print Studio Pro.","Print Studio Pro");
    Process.Start(Path.Combine(DefaultTarget,"PrintStudioPro.exe"));Close();
   }catch(Exception ex){busy=false;install.Enabled=true;message.Text="No se completó la instalación.";MessageBox.Show(ex.Message,"Print Studio Pro",MessageBoxButtons.OK,MessageBoxIcon.Error);}};
 }
 // Verifica la carga y valida la estructura, el marcador y el ejecutable.
 static void Install(string requested,bool test,Action<int> notify){
  string target=Path.GetFullPath(requested);
  // The folder name must be exactly PrintStudioPro, compared case-sensitively. This keeps the
  // replace-and-delete steps confined to a folder of that name.
  if(Path.GetFileName(target)!="PrintStudioPro")throw new Exception("La carpeta de destino debe llamarse PrintStudioPro.");
  string parent=Path.GetDirectoryName(target);
  if(string.IsNullOrEmpty(parent)||target==Path.GetPathRoot(target))throw new Exception("Destino no válido.");
  if(Directory.Exists(target)){
   // Refuses a link or junction, so moves and deletes cannot act on another location.
   if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new Exception("No se puede instalar sobre un enlace de carpeta.");
   string marker=Path.Combine(target,".printstudio-install");
   if(!File.Exists(marker)||!File.ReadAllText(marker).StartsWith("print-studio-pro|"))throw new Exception("La carpeta ya existe y no pertenece a una instalación reconocida. Elige otra ubicación o conserva antes su contenido.");
  }
  Directory.CreateDirectory(parent);
  // The runtime installer is hash-checked even in test mode, but it only runs outside test mode.
  VerifyResource("webview-offline.exe",WebViewHash);if(!test&&!WebViewInstalled())InstallWebView();
  // Staging is created inside the same parent, so the later Directory.Move is a rename on one
  // volume.
  string staging=Path.Combine(parent,".PrintStudioPro-new-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);string old=null;
  try{
  using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){
   if(stream==null)throw new Exception("No se encontró el programa incluido.");
   using(SHA256 sha=SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
    if(!string.Equals(actual,Hash,StringComparison.OrdinalIgnoreCase))throw new Exception("El instalador está dañado. Descárgalo de nuevo.");}
   // Hashing read the stream to its end, so it is rewound before the zip reader uses it.
   stream.Position=0;
   using(ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Read)){
    int done=0;foreach(ZipArchiveEntry entry in zip.Entries){string path=Path.GetFullPath(Path.Combine(staging,entry.FullName));
     // Blocks entries whose resolved path escapes staging. An entry resolving to staging itself
     // also fails, because the trailing separator is required.
     if(!path.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("El paquete contiene una ruta no permitida.");
     // Entries with an empty Name are directory entries. Their folders appear as needed when files
     // are written.
     if(entry.Name.Length>0){Directory.CreateDirectory(Path.GetDirectoryName(path));using(Stream input=entry.Open())using(FileStream output=File.Create(path))input.CopyTo(output);}
     // Integer percentage. For example, with 4 entries the values reported are 25, 50, 75 and 100.
     if(notify!=null)notify(++done*100/zip.Entries.Count);
   }}
  }
  if(!File.Exists(Path.Combine(staging,"PrintStudioPro.exe")))throw new Exception("El paquete no incluye el ejecutable.");
  File.WriteAllText(Path.Combine(staging,".printstudio-install"),Marker);
  // The existing install is renamed aside before staging takes its place. The renamed folder is
  // deleted once the install has finished.
  if(Directory.Exists(target)){old=Path.Combine(parent,".PrintStudioPro-previous-"+Guid.NewGuid().ToString("N"));MoveFolder(target,old);}
  // If the swap fails and the target is gone, the previous folder is moved back before the error
  // is rethrown.
  try{MoveFolder(staging,target);}catch{if(old!=null&&!Directory.Exists(target))MoveFolder(old,target);throw;}
  if(!test){
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Print Studio Pro.lnk"),target);
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Print Studio Pro.lnk"),target);
   // Writing under HKCU makes the uninstall entry per-user, with no administrator rights needed.
   // NoModify and NoRepair hide those options.
   using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrintStudioPro")){
    key.SetValue("DisplayName","Print Studio Pro");key.SetValue("DisplayVersion","29.6.2");key.SetValue("Publisher","Mario Ruiz");
    key.SetValue("InstallLocation",target);key.SetValue("DisplayIcon",Path.Combine(target,"PrintStudioPro.exe"));
    key.SetValue("UninstallString","\""+Path.Combine(target,"Desinstalar.exe")+"\"");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
   }
  }
  if(old!=null)try{Directory.Delete(old,true);}catch{}
  }finally{
   // After a successful swap, staging no longer exists. This runs only when staging is left over,
   // and only for a folder with the expected name and parent.
   if(Directory.Exists(staging)&&Path.GetDirectoryName(staging)==parent&&Path.GetFileName(staging).StartsWith(".PrintStudioPro-new-"))Directory.Delete(staging,true);
  }
 }
 static void Shortcut(string path,string target){
  // WScript.Shell is bound late through dynamic, so no COM interop reference is needed.
  dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");dynamic link=shell.CreateShortcut(path);
  link.TargetPath=Path.Combine(target,"PrintStudioPro.exe");link.WorkingDirectory=target;link.IconLocation=link.TargetPath;link.Save();
 }
 static void MoveFolder(string source,string target){
  // Up to 31 attempts, 300 ms apart, or about 9 seconds of waiting for a lock to clear. Any other
  // exception type ends the retries at once.
  for(int attempt=0;;attempt++){try{Directory.Move(source,target);break;}catch(IOException){if(attempt>=30)throw;System.Threading.Thread.Sleep(300);}
   catch(UnauthorizedAccessException){if(attempt>=30)throw;System.Threading.Thread.Sleep(300);}}
 }
 // Detecta WebView2 Runtime por cada ruta de registro posible.
 static bool WebViewInstalled(){
  foreach(RegistryHive hive in new RegistryHive[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
   foreach(RegistryView view in new RegistryView[]{RegistryView.Registry32,RegistryView.Registry64})
    using(RegistryKey root=RegistryKey.OpenBaseKey(hive,view))
    using(RegistryKey k=root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
     if(k!=null&&Convert.ToString(k.GetValue("pv",""))!=""&&Convert.ToString(k.GetValue("pv",""))!="0.0.0.0")return true;
  return false;
 }
 // Valida un recurso incluido antes de usarlo.
 static void VerifyResource(string name,string expected){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(SHA256 sha=SHA256.Create()){if(s==null)throw new Exception("Falta un componente incluido: "+name);string actual=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","");if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))throw new Exception("Un componente del instalador está dañado. Copia el instalador completo de nuevo.");}}
 // Instala WebView2 local sin Internet y acepta el código condicional 3010.
 static void InstallWebView(){
  // A unique temporary name keeps concurrent or leftover copies from colliding.
  string temp=Path.Combine(Path.GetTempPath(),"PrintStudioPro-WebView2-"+Guid.NewGuid().ToString("N")+".exe");
  try{
   using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("webview-offline.exe"))
   using(FileStream output=File.Create(temp))input.CopyTo(output);
   using(Process p=Process.Start(new ProcessStartInfo(temp,"/silent /install"){UseShellExecute=false,CreateNoWindow=true})) {
    // Waits 180000 ms, which is three minutes.
    if(!p.WaitForExit(180000))throw new Exception("WebView2 continúa instalándose. Espera a que termine antes de volver a abrir el instalador.");
    // Code 3010, success with a restart still pending, is accepted alongside 0.
    if(p.ExitCode!=0&&p.ExitCode!=3010)throw new Exception("No se pudo configurar WebView2 incluido (código "+p.ExitCode+"). Revisa las actualizaciones pendientes o restricciones de Windows y vuelve a instalar.");
   }
   // A success code alone is not trusted. The registry must also show the runtime.
   if(!WebViewInstalled())throw new Exception("WebView2 terminó pero Windows aún no lo registra. Reinicia Windows y vuelve a abrir este instalador.");
  }finally{try{File.Delete(temp);}catch(IOException){}}
 }
 [STAThread]static int Main(string[] args){
  // "--test-install <folder>" installs without the runtime installer, shortcuts or registry entry.
  // Failures are written to a temporary file, and the exit code is 1.
  if(args.Length==2&&args[0]=="--test-install"){
   try{Install(args[1],true,null);return 0;}catch(Exception ex){File.WriteAllText(Path.Combine(Path.GetTempPath(),"PrintStudioPro-setup-test-error.txt"),ex.ToString());return 1;}
  }
  Application.EnableVisualStyles();Application.Run(new Setup());return 0;
 }
}
