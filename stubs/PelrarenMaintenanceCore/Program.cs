// Stand-in for PelrarenMaintenanceCore.exe, the maintenance engine that PelrarenMaintenance.exe
// runs from a temporary copy (another program, not part of this project). It only extracts
// --archive into --game-path with the 7zr.exe of the launcher folder and writes the progress file
// in the guard's form: a percent line, a title line and a message line.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal class PelrarenMaintenanceCore {
  static void Write(string progress, string text) {
    if (progress != null) File.WriteAllText(progress, text, new UTF8Encoding(false));
  }
  static int Main(string[] args) {
    string app = null, progress = null, game = null, archive = null;
    for (int i = 0; i + 1 < args.Length; i++) {
      if (args[i] == "--launcher-dir" || args[i] == "--install-dir") app = args[i + 1];
      if (args[i] == "--progress-file") progress = args[i + 1];
      if (args[i] == "--game-path") game = args[i + 1];
      if (args[i] == "--archive") archive = args[i + 1];
    }
    if (app == null || game == null || archive == null) {
      Write(progress, "0\nRéparation impossible\nArguments de maintenance incomplets.\n");
      return 1;
    }
    Write(progress, "0\nExtraction\nExtraction de " + Path.GetFileName(archive) + "…\n");
    var info = new ProcessStartInfo(Path.Combine(app, "7zr.exe"), "x \"" + archive + "\" \"-o" + game + "\"");
    info.UseShellExecute = false;
    info.WorkingDirectory = app;
    using (var process = Process.Start(info)) {
      process.WaitForExit();
      if (process.ExitCode != 0) {
        Write(progress, "0\nÉchec de l’extraction\n7zr.exe a échoué (code " + process.ExitCode + ").\n");
        return 1;
      }
    }
    Write(progress, "100\nRéparation terminée\nLes fichiers du jeu sont à jour.\n");
    return 0;
  }
}
