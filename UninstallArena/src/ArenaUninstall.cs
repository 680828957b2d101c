/*
 * Uninstalls a launcher in two stages. Run without arguments, it asks the user to confirm, copies
 * its own executable into the temp folder, starts that copy with the install directory as
 * Base64-encoded UTF-8 after "--remove", and exits. The copy waits a second and stops if a
 * CydaRenCore process from that directory is running. It then checks every manifest entry and
 * deletes the listed files, the manifest, the matching Uninstall registry key and the shortcuts
 * aimed at CydaRen.exe. Any exception is shown in a message box and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class ArenaUninstall
{
    /// <summary>
    /// Reads the shortcut's target through the WScript.Shell COM object by late binding and deletes
    /// the .lnk only when that target equals root's CydaRen.exe, ignoring case. A missing file
    /// returns at once.
    /// </summary>
    private static void RemoveShortcut(string file, string root)
    {
        if (!File.Exists(file))
        {
            return;
        }

        object shell = null;
        object shortcut = null;
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            shell = Activator.CreateInstance(shellType);
            shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
            string target = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null));
            if (string.Equals(target, Path.Combine(root, "CydaRen.exe"), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
            }
        }
        finally
        {
            // Both COM objects are released here even when CreateShortcut or the TargetPath read
            // throws.
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Any other argument shape goes to the confirmation branch, where root stays the running
        // executable's own directory.
        if (args.Length == 2 && args[0] == "--remove")
        {
            root = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
        }
        else
        {
            if (MessageBox.Show("Désinstaller le launcher Pelraren ? Les fichiers du jeu et les réglages personnels seront conservés.", "Pelraren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return 0;
            }
            string copy = Path.Combine(Path.GetTempPath(), "ArenaUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy);
            // In Base64, a path with spaces or quotes still travels as one argument.
            ProcessStartInfo info = new ProcessStartInfo(copy, "--remove " + Convert.ToBase64String(Encoding.UTF8.GetBytes(root)));
            info.UseShellExecute = false;
            Process.Start(info);
            return 0;
        }

        try
        {
            // Gives the first instance, which returns right after Process.Start, time to end.
            Thread.Sleep(1000);
            string manifest = Path.Combine(root, "arena-installed-files.txt");
            if (!File.Exists(manifest)) throw new IOException("Liste d’installation absente.");
            // Forces exactly one trailing separator: "C:\Games\Arena" and "C:\Games\Arena\" both
            // become "C:\Games\Arena\", so the prefix test cannot match a sibling such as
            // "C:\Games\ArenaOld".
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process process in Process.GetProcessesByName("CydaRenCore"))
            {
                using (process)
                {
                    if (process.MainModule.FileName.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new IOException("Fermez Pelraren avant de le désinstaller.");
                }
            }
            string[] paths = File.ReadAllLines(manifest);
            foreach (string entry in paths)
            {
                string path = Path.GetFullPath(Path.Combine(root, entry));
                // Every entry is checked before anything is deleted, so one bad line aborts with
                // nothing removed.
                if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase) || entry.Contains(":")) throw new IOException("Liste d’installation invalide.");
                // Walks from the entry up through its parents while the length is at least
                // full.Length - 1, which is root without its trailing separator. Any existing item
                // there marked as a reparse point aborts.
                for (string parent = path; parent != null && parent.Length >= full.Length - 1; parent = Path.GetDirectoryName(parent))
                {
                    if ((File.Exists(parent) || Directory.Exists(parent)) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien détecté. Suppression interrompue.");
                }
            }
            paths = File.ReadAllLines(manifest);
            foreach (string entry in paths)
            {
                string path = Path.GetFullPath(Path.Combine(root, entry));
                // Only existing files are deleted. Directory entries and already absent files are
                // skipped.
                if (File.Exists(path)) File.Delete(path);
            }
            File.Delete(manifest);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Arena"))
            {
                // A missing InstallLocation converts to an empty string and never matches.
                // Trailing backslashes are trimmed from both sides before comparing.
                if (key != null && string.Equals(Convert.ToString(key.GetValue("InstallLocation")).TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    key.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Arena");
                }
            }
            // Checks both the Arena and Pelraren names on the desktop and in the Start Menu
            // programs folder. Shortcuts aimed elsewhere are kept.
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Arena.lnk"), root);
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), @"Arena\Arena.lnk"), root);
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pelraren.lnk"), root);
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), @"Pelraren\Pelraren.lnk"), root);
            MessageBox.Show("Launcher désinstallé. Les réglages et le jeu sont conservés.", "Pelraren");
            return 0;
        }
        catch (Exception ex)
        {
            // Files deleted before the failure stay deleted.
            MessageBox.Show(ex.Message, "Pelraren");
            return 1;
        }
    }
}
