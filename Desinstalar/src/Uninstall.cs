/*
 * Removes the per-user install in two runs of the same Main. With no arguments it asks for
 * confirmation, copies its own executable to the temp folder, starts that copy with --remove and
 * its install folder, then exits so the installed executable is no longer in use. The copy deletes
 * only after the folder passes every check, and any exception shows its message and returns exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

class Uninstall {
  [STAThread]
  static int Main(string[] args) {
    try {
      if (args.Length == 2 && args[0] == "--remove") {
        string target = Path.GetFullPath(args[1]);
        string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PrintStudioPro");
        // The path must equal the fixed per-user folder exactly, apart from letter case, so an
        // argument pointing anywhere else is refused before anything is touched.
        if (!string.Equals(target, expected, StringComparison.OrdinalIgnoreCase)) throw new Exception("Ruta de desinstalación no permitida.");
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("La carpeta de instalación no puede ser un enlace.");
        // A missing marker file throws, and the catch below handles it, so nothing is deleted.
        if (!File.ReadAllText(Path.Combine(target, ".printstudio-install")).StartsWith("print-studio-pro|")) throw new Exception("Instalación no reconocida.");
        foreach (Process process in Process.GetProcessesByName("PrintStudioPro"))
          using (process) if (string.Equals(process.MainModule.FileName, Path.Combine(target, "PrintStudioPro.exe"), StringComparison.OrdinalIgnoreCase)) throw new Exception("Cierra Print Studio Pro antes de desinstalar.");
        Directory.Delete(target, true);
        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) {
          string link = Path.Combine(folder, "Print Studio Pro.lnk");
          if (File.Exists(link)) File.Delete(link);
        }
        // Passing false means a key that is already missing does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrintStudioPro", false);
        MessageBox.Show("Programa desinstalado. Tus trabajos y la configuración del negocio se conservaron.", "Print Studio Pro");
        return 0;
      }
      if (MessageBox.Show("¿Desinstalar Print Studio Pro? Se conservarán los datos del negocio y tus trabajos.", "Print Studio Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
      string currentExe = Assembly.GetExecutingAssembly().Location;
      string installation = Path.GetDirectoryName(currentExe);
      // The GUID gives each temporary copy a unique name.
      string temporaryCopy = Path.Combine(Path.GetTempPath(), "PrintStudioPro-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
      File.Copy(currentExe, temporaryCopy);
      Process.Start(temporaryCopy, "--remove \"" + installation + "\"");
      return 0;
    } catch (Exception error) {
      MessageBox.Show(error.Message, "No se pudo desinstalar", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }
}
