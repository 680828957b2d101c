/*
 * Runs a copy of PelrarenMaintenanceCore.exe from a fresh temp folder, one run at a time, and
 * passes on its exit code. Main reads its options, checks the game path, then takes a per-session
 * named mutex for up to 15 minutes. Under the mutex it may refuse a self-update while SkyrimSE
 * runs, copies the core out of the app folder, starts it with the same arguments, and waits. Quote
 * builds each argument for that command line, and failures write a three-line progress file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

internal class ArenaMaintenanceGuard {
  /// <summary>
  /// Wraps one argument so the Windows argument parser yields it unchanged: backslashes are kept as
  /// is unless a quote or the closing quote follows them. For example, a\"b becomes "a\\\"b", and
  /// C:\d\ becomes "C:\d\\".
  /// </summary>
  static string Quote(string s) {
    var q = new StringBuilder("\"");
    int bs = 0;
    foreach (char c in s) {
      if (c == '\\') {
        bs++;
      } else if (c == '"') {
        // Doubles the pending backslashes and adds one more to escape the quote itself.
        q.Append('\\', bs * 2 + 1);
        q.Append(c);
        bs = 0;
      } else {
        q.Append('\\', bs);
        bs = 0;
        q.Append(c);
      }
    }
    // Trailing backslashes are doubled so the closing quote is not escaped.
    q.Append('\\', bs * 2);
    return q.Append('"').ToString();
  }
  static int Main(string[] args) {
    string app = null;
    string progress = null;
    string mode = null;
    // Options are read as name/value pairs, and a later repeat overrides an earlier one; a name in
    // the last slot has no value and is ignored.
    for (int i = 0; i + 1 < args.Length; i++) {
      if (args[i] == "--launcher-dir" || args[i] == "--install-dir") app = args[i + 1];
      if (args[i] == "--progress-file") progress = args[i + 1];
      if (args[i] == "--mode") mode = args[i + 1];
    }
    if (app == null) return 2;
    // Validation runs before taking the shared maintenance mutex: a path failure must
    // not wait behind another maintenance run.
    for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--game-path" && !string.Equals(Path.GetFileName(Path.GetFullPath(args[i + 1]).TrimEnd('\\')), "Skyrim Special Edition - Pelraren", StringComparison.OrdinalIgnoreCase)) { if (progress != null) File.WriteAllText(progress, "0\nDossier solo protégé\nFerme puis relance Pelraren pour préparer sa copie indépendante.\n", new UTF8Encoding(false)); return 22; }
    using (var mutex = new Mutex(false, @"Local\ArenaMaintenanceSerial3833")) {
      bool acquired = false;
      string temp = null;
      try {
        // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
        try { acquired = mutex.WaitOne(TimeSpan.FromMinutes(15)); } catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) return 21;
        // Checked after acquiring the shared maintenance mutex: a concurrent
        // self-update cannot start between this check and the extraction.
        if (mode == "self-update" && Process.GetProcessesByName("SkyrimSE").Length > 0) {
          if (progress != null) File.WriteAllText(progress, "0\nFermez Skyrim\nFermez le jeu avant de réparer ses fichiers.\n", new UTF8Encoding(false));
          return 20;
        }
        string source = Path.Combine(app, "PelrarenMaintenanceCore.exe");
        // The GUID gives each run its own folder, so the copy never collides with another run's.
        temp = Path.Combine(Path.GetTempPath(), "ArenaMaintenance3833-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string core = Path.Combine(temp, "PelrarenMaintenanceCore.exe");
        File.Copy(source, core);
        var quoted = new string[args.Length];
        for (int i = 0; i < args.Length; i++) quoted[i] = Quote(args[i]);
        var info = new ProcessStartInfo(core, string.Join(" ", quoted));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // The core runs from the temp copy but resolves relative paths against the app folder.
        info.WorkingDirectory = app;
        using (var process = Process.Start(info)) {
          process.WaitForExit();
          int code = process.ExitCode;
          // Cleanup errors are ignored so they cannot replace the core's exit code.
          try { File.Delete(core); Directory.Delete(temp); } catch {}
          if (code != 0 && progress != null && File.Exists(progress)) {
            string text = File.ReadAllText(progress);
            // Replaces the core's message for this one failure with a short instruction, keeping
            // the leading 0 line.
            if (text.Contains("7zr.exe") && text.Contains("code 2")) File.WriteAllText(progress, "0\nExtraction interrompue\nUn fichier n’a pas pu être extrait. Fermez Skyrim et les autres réparations, puis relancez la réparation. Le journal de réparation contient les détails.\n", new UTF8Encoding(false));
          }
          return code;
        }
      } catch (Exception ex) {
        try { File.AppendAllText(Path.Combine(app, "arena-maintenance-guard.log"), DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine); } catch {}
        // A copy or start that failed leaves no per-run folder behind either.
        try { if (temp != null) Directory.Delete(temp, true); } catch {}
        // Any copy, start or I/O error ends up here and returns 20, the same code as the Skyrim
        // check.
        return 20;
      } finally {
        // Only releases when owned; releasing a mutex this thread does not hold would throw.
        if (acquired) mutex.ReleaseMutex();
      }
    }
  }
}
