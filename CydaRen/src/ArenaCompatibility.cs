/*
 * Prepares a Skyrim Special Edition install and the launcher's files for the Pelraren server. It
 * moves a fixed set of plugins, or the files listed in a hash manifest, out of Data into dated
 * backup batches, rewrites the plugin list and a shader settings menu, and creates a browser page
 * when one is absent. Most public operations resolve the game folder through Root, refuse to
 * proceed while the game is running, and repeat that check right before they write or move files.
 * Paths go through PlainPath so that no file or ancestor directory is a reparse point. Each moved
 * file is logged with its SHA-256 in a journal.txt inside its batch, and Restore moves a plugin
 * batch back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class ArenaCompatibility
{
    /// <summary>
    /// Minimal page written by EnsureBrowserDocument: an empty body, a transparent background and
    /// hidden overflow, so the page itself draws nothing visible.
    /// </summary>
    internal const string BrowserDocument =
        "<!doctype html>\n<html lang=\"fr\">\n" +
        "<head>\n  <meta charset=\"utf-8\">\n  <meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
        "  <title>Pelraren</title>\n  <style>html,body{margin:0;padding:0;width:100%;height:100%;background:transparent!important;overflow:hidden}</style>\n" +
        "</head>\n<body></body>\n</html>\n";

    /// <summary>
    /// The check that GameClosed calls. It is a replaceable delegate that defaults to GameRunning,
    /// so assigning another function changes what every guard in this class sees.
    /// </summary>
    internal static Func<bool> IsGameRunning = GameRunning;

    /// <summary>
    /// The five plugin names that Prepare moves out of Data and that Restore moves back. Those two
    /// methods never touch files with any other name.
    /// </summary>
    public static readonly string[] Plugins = {"ccBGSSSE001-Fish.esm","ccBGSSSE025-AdvDSGS.esm","ccBGSSSE037-Curios.esl","ccQDRSSE001-SurvivalMode.esl","_ResourcePack.esl"};
    /// <summary>
    /// Creates Data\Platform\UI\index.html from BrowserDocument only when it is missing. Returns
    /// true when it wrote the file, and false when one already existed, which is left unchanged.
    /// </summary>
    public static bool EnsureBrowserDocument(string gameRoot)
    {
        GameClosed();
        string root = Root(gameRoot);
        string ui = Path.Combine(new[]{root,"Data","Platform","UI"});
        string index = Path.Combine(ui,"index.html");
        PlainPath(index);
        if (File.Exists(index)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(index));
        // UTF8Encoding(false) writes no byte-order mark.
        byte[] bytes = new UTF8Encoding(false).GetBytes(BrowserDocument);
        GameClosed();
        // FileMode.CreateNew makes the write fail with an IOException, rather than overwrite, if a
        // file appeared after the existence check. Flush(true) pushes the bytes to disk before the
        // method reports success.
        using(FileStream output = new FileStream(index,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
        return true;
    }
    /// <summary>
    /// Forwards to ArenaInstallation.Prepare with the same arguments.
    /// </summary>
    public static void PrepareGameDirectory(string launcherDir, string baseGame = null)
    {
        ArenaInstallation.Prepare(launcherDir, baseGame);
    }

    /// <summary>
    /// Rewrites the plugin list so the required plugins end the file, each marked with '*' and in
    /// the order given, while other lines keep their original order. Without listPath it uses the
    /// Arena list under the local application data folder.
    /// </summary>
    public static void EnableTextiles(string listPath=null)
    {
        GameClosed();
        string path = listPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Skyrim Special Edition - Arena","plugins.txt");
        PlainPath(path);
        // A missing list is treated as empty, so the result then holds only the required entries.
        string raw = File.Exists(path) ? File.ReadAllText(path) : "";
        List<string> lines=new List<string>();
        string[] requiredPlugins = {"ArenaTextiles.esp","PelrarenSupport01.esp","Vanilla CS.esp","TerrainHelper.esp","JKs Skyrim.esp","JKs Skyrim - Rob's Bug Fixes.esp","JK's Raven Rock.esp","JK's Tel Mithryn.esp","JK's Sleeping Giant Inn.esp","JK's Riverwood Trader.esp","JK's Belethor's General Goods.esp","JK's Warmaiden's.esp","JK's The Bannered Mare.esp","JK's Dragonsreach.esp","JKs The Drunken Huntsman.esp","JK's Arcadia's Cauldron.esp","JK's Temple of Kynareth.esp","JK's Angelines Aromatics.esp","JK's The Winking Skeever.esp","JK's Bits and Pieces.esp","JK's Radiant Raiment.esp","JK's Blue Palace.esp","JK's Temple of the Divines.esp","JK's Candlehearth Hall.esp","JK's White Phial.esp","JK's Sadris Used Wares.esp","JK's New Gnisis Cornerclub.esp","JK's Palace of the Kings.esp","JK's Temple of Talos.esp","JK's Bee and Barb.esp","JK's Elgrims Elixirs.esp","JK's The Pawned Prawn.esp","JK's The Ragged Flagon.esp","JK's Mistveil Keep.esp","JK's Temple of Mara.esp","JK's Haelga's Bunkhouse.esp","JK's Silver-Blood Inn.esp","JK's Arnleif and Sons Trading Company.esp","JK's The Hag's Cure.esp","JK's Understone Keep.esp","JK's Temple of Dibella.esp","JK's Jorrvaskr.esp","JK's High Hrothgar.esp","JK's Sky Haven Temple.esp","JK's College of Winterhold.esp","JK's Septimus Signus's Outpost.esp","JK's Sinderion's Field Laboratory.esp","JK's The Bards College.esp","JK's Castle Dour.esp","JK's Fort Dawnguard.esp","JK's Castle Volkihar.esp","JK's Dark Brotherhood Sanctuary.esp","JK's Nightingale Hall.esp","JK's Thieves Guild.esp","JK's Nightgate Inn.esp","Scriptfreeshipsailing.esp","TheEyesOfBeauty.esp","ArenaDremora.esp","PlayableDragon.esp"};
        foreach(string line in raw.Replace("\r\n","\n").Split('\n'))
        {
            // Names are compared after trimming and removing any leading '*', so "*JK's
            // Jorrvaskr.esp" and "jk's jorrvaskr.esp" both match a required entry.
            string name=line.Trim().TrimStart('*');
            // This entry is dropped from the list outright and never added back.
            if(string.Equals(name,"Improved Eyes Skyrim.esp",StringComparison.OrdinalIgnoreCase)) continue;
            // Required entries are removed wherever they sit, so each is appended exactly once at
            // the end. For example, "A.esp\r\n*ArenaTextiles.esp\r\n" becomes A.esp followed by
            // all the required entries.
            if(!requiredPlugins.Any(item=>string.Equals(line.Trim().TrimStart('*'),item,StringComparison.OrdinalIgnoreCase))) lines.Add(line);
        }
        while(lines.Count>0 && string.IsNullOrWhiteSpace(lines[lines.Count-1])) lines.RemoveAt(lines.Count-1);
        foreach(string item in requiredPlugins) lines.Add("*"+item);
        // Line endings become Environment.NewLine and the text ends with exactly one newline.
        // Comparing it with raw skips the write when nothing changed.
        string next = string.Join(Environment.NewLine,lines).TrimEnd('\r','\n') + Environment.NewLine;
        if (raw == next) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Only the first backup is kept: later calls never overwrite an existing
        // .before-arena-textiles.bak copy.
        if (File.Exists(path) && !File.Exists(path+".before-arena-textiles.bak")) File.Copy(path,path+".before-arena-textiles.bak");
        ArenaOptions.Atomic(path,next);
    }

    /// <summary>
    /// Moves files listed in a JSON object, mapping a Data-relative path to a SHA-256 hex string,
    /// into a new backup batch. Returns the number moved, or 0 when the manifest is missing or no
    /// listed file qualifies.
    /// </summary>
    public static int RetireEyes(string gameRoot,string manifestPath)
    {
        GameClosed();
        string root=Root(gameRoot);
        string data=Path.Combine(root,"Data");
        if(!File.Exists(manifestPath)) return 0;
        PlainPath(manifestPath);
        Dictionary<string,string> manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(manifestPath));
        // A JSON null manifest is rejected rather than treated as empty.
        if(manifest==null) throw new IOException("Liste de retrait des yeux invalide.");
        List<string> backups=new List<string>();
        string prefix=data+Path.DirectorySeparatorChar;
        foreach(KeyValuePair<string,string> item in manifest)
        {
            string relative=item.Key.Replace('/',Path.DirectorySeparatorChar);
            // Every entry is validated before anything moves, so one bad path aborts the call with
            // no file moved.
            if(Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar).Any(part=>part==".."||part=="."))throw new IOException("Chemin de retrait invalide.");
            string file=Path.GetFullPath(Path.Combine(data,relative));
            // prefix ends with a separator, so a sibling folder such as "DataX" cannot pass the
            // check.
            if(!file.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new IOException("Chemin hors de Data.");
            PlainPath(file);
            if(!File.Exists(file)) continue;
            // The two named files qualify whatever their content. Any other existing file
            // qualifies only when its hash equals the manifest value (ignoring case), so modified
            // copies stay in place.
            if(string.Equals(relative,"Improved Eyes Skyrim.esp",StringComparison.OrdinalIgnoreCase)||string.Equals(relative,"Improved Eyes Skyrim.bsa",StringComparison.OrdinalIgnoreCase)||string.Equals(Hash(file),item.Value,StringComparison.OrdinalIgnoreCase)) backups.Add(relative);
        }
        if(backups.Count==0) return 0;
        string parent=Path.Combine(root,"Arena-Compatibility-Backup");
        PlainPath(parent);
        // A timestamp plus a fresh GUID gives each call its own batch folder.
        string directory=Path.Combine(parent,"eyes-0.39.27-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        foreach(string relative in backups)
        {
            GameClosed();
            // target keeps the relative layout, so subfolders are recreated inside the batch.
            string source=Path.Combine(data,relative),target=Path.Combine(directory,relative);
            PlainPath(source);PlainPath(directory);Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The journal line is written before the move, so the batch records each file's hash
            // even if the move that follows fails.
            File.AppendAllText(Path.Combine(directory,"journal.txt"),relative+" SHA256="+Hash(source)+Environment.NewLine,Encoding.UTF8);
            File.Move(source,target);
        }
        return backups.Count;
    }

    /// <summary>
    /// Walks from the full path up to its drive root and throws if any existing component,
    /// including the path itself, is a reparse point. Components that don't exist yet are skipped.
    /// </summary>
    private static void PlainPath(string path)
    {
        string current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Lien de dossier ou de fichier non pris en charge : " + current);
            current = Path.GetDirectoryName(current);
        }
    }

    private static string Root(string path)
    {
        // The trailing separator is removed so that Restore's comparison with
        // Path.GetDirectoryName of a batch path can match.
        string root = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        PlainPath(root);
        // A folder counts as a game root only when it has both SkyrimSE.exe and a Data directory.
        if (!File.Exists(Path.Combine(root, "SkyrimSE.exe")) || !Directory.Exists(Path.Combine(root, "Data")))
            throw new IOException("Dossier Skyrim invalide : " + root);
        PlainPath(Path.Combine(root, "Data"));
        return root;
    }

    /// <summary>
    /// Returns true when any process named SkyrimSE or skse64_loader exists. The process found
    /// first is disposed on return.
    /// </summary>
    public static bool GameRunning()
    {
        foreach (string name in new[] { "SkyrimSE", "skse64_loader" })
            foreach (Process process in Process.GetProcessesByName(name)) using (process) return true;
        return false;
    }
    private static void GameClosed() { if (IsGameRunning()) throw new IOException("Fermez Skyrim avant la preparation Pelraren."); }
    private static string Hash(string file)
    {
        // The result is 64 lowercase hex characters, the form compared against manifest values and
        // written to journals.
        using (SHA256 sum = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(sum.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns the game root to use, or null when none is found. A non-blank gamePath in
    /// launcher-config.json decides on its own: if SkyrimSE.exe is missing there, the result is
    /// null and no Steam folders are searched.
    /// </summary>
    public static string SelectedRoot(string launcherDir)
    {
        string path = Path.Combine(launcherDir, "launcher-config.json");
        if (File.Exists(path))
        {
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            object value;
            if (values != null && values.TryGetValue("gamePath", out value) && value is string && !string.IsNullOrWhiteSpace((string)value))
                return File.Exists(Path.Combine((string)value, "SkyrimSE.exe")) ? Root((string)value) : null;
        }
        List<string> candidates = new List<string>();
        string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (!string.IsNullOrEmpty(programFilesX86)) candidates.Add(Path.Combine(programFilesX86, "Steam", "steamapps", "common", "Skyrim Special Edition"));
        // Drives C through Z add 48 candidates, SteamLibrary before Steam on each drive. The first
        // folder holding SkyrimSE.exe wins, with the Program Files (x86) one checked first.
        for (char drive = 'C'; drive <= 'Z'; drive++) foreach (string steam in new[] { "SteamLibrary", "Steam" })
                candidates.Add(drive + ":\\" + steam + "\\steamapps\\common\\Skyrim Special Edition");
        // Root can still throw here, for a missing Data folder or a reparse point.
        foreach (string candidate in candidates) if (File.Exists(Path.Combine(candidate, "SkyrimSE.exe"))) return Root(candidate);
        return null;
    }
    /// <summary>
    /// Runs only when Overrides\Arena_Global.json exists. For that file and the two user settings
    /// files, it empties eight menu key bindings and sets FirstTimeSetupCompleted. Returns how many
    /// files were rewritten, from 0 to 3.
    /// </summary>
    public static int PrepareShaderMenu(string gameRoot)
    {
        GameClosed();
        string root=Root(gameRoot);
        string csDir=Path.Combine(root,"Data","SKSE","Plugins","CommunityShaders");
        string globalPath=Path.Combine(csDir,"Overrides","Arena_Global.json");
        PlainPath(globalPath);
        if(!File.Exists(globalPath)) return 0;
        JavaScriptSerializer serializer=new JavaScriptSerializer();
        int changedCount=0;
        foreach(string path in new[]{globalPath,Path.Combine(csDir,"SettingsUser.json"),Path.Combine(csDir,"Overrides","User","Global.user.json")})
        {
            PlainPath(path);
            if(!File.Exists(path)) continue;
            string original=File.ReadAllText(path);
            Dictionary<string,object> values=serializer.Deserialize<Dictionary<string,object>>(original);
            if(values==null) throw new IOException("Configuration graphique Pelraren invalide : "+path);
            object menuValue;
            Dictionary<string,object> menu=null;
            // A missing or non-object Menu value is replaced by a new empty object.
            if(values.TryGetValue("Menu",out menuValue)) menu=menuValue as Dictionary<string,object>;
            if(menu==null)
            {
                menu=new Dictionary<string,object>();
                values["Menu"]=menu;
            }
            // Comparing the serialization before and after the edits detects files already in the
            // target state, which are neither backed up nor rewritten.
            string before=serializer.Serialize(values);
            // Each binding becomes an empty JSON array.
            foreach(string keyName in new[]{"ToggleKey","CSEditorToggleKey","OverlayToggleKey","EffectToggleKey","Effects11ToggleKey","Effects11EditorKey","ShaderBlockPrevKey","ShaderBlockNextKey"}) menu[keyName]=new object[0];
            menu["FirstTimeSetupCompleted"]=true;
            string after=serializer.Serialize(values);
            if(before==after) continue;
            GameClosed();
            PlainPath(path);
            string backup=path+".before-arena3881.bak";
            PlainPath(backup);
            // The backup is taken once, and an existing .before-arena3881.bak is kept as it is.
            if(!File.Exists(backup)) File.Copy(path,backup,false);
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            // The content goes to a uniquely named temp file that File.Replace swaps in. The
            // finally removes the temp file only when the swap did not consume it.
            try{File.WriteAllText(temp,after+Environment.NewLine,new UTF8Encoding(false));GameClosed();File.Replace(temp,path,null);}finally{if(File.Exists(temp))File.Delete(temp);}    
            changedCount++;
        }
        return changedCount;
    }

    /// <summary>
    /// Moves whichever Plugins files exist in Data into a new dated batch under
    /// Arena-Compatibility-Backup and returns how many moved. With none present, it creates nothing
    /// and returns 0.
    /// </summary>
    public static int Prepare(string gameRoot)
    {
        string root = Root(gameRoot); string data = Path.Combine(root, "Data");
        string parent = Path.Combine(root, "Arena-Compatibility-Backup");
        GameClosed();
        List<string> names = new List<string>();
        foreach (string name in Plugins) { string plugin = Path.Combine(data, name); PlainPath(plugin); if (File.Exists(plugin)) names.Add(name); }
        if (names.Count == 0) return 0;
        PlainPath(parent); Directory.CreateDirectory(parent);
        string directory = Path.Combine(parent, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        foreach (string name in names)
        {
            GameClosed();
            string source = Path.Combine(data, name), target = Path.Combine(directory, name);
            PlainPath(source);
            PlainPath(directory);
            string hash = Hash(source);
            File.AppendAllText(Path.Combine(directory, "journal.txt"), name + " SHA256=" + hash + Environment.NewLine, Encoding.UTF8);
            File.Move(source, target);
        }
        // The instructions file sits in the backup parent folder and is overwritten on each call
        // that moves something.
        File.WriteAllText(Path.Combine(parent, "RESTAURER.txt"),
            "Pelraren conserve ici les cinq plugins optionnels retires de Data. Aucun fichier BSA n'a ete supprime.\r\n" +
            "Pour restaurer un lot, fermez Skyrim et Pelraren, puis executez CydaRen.exe --restore-creations suivi du chemin Skyrim et du chemin du lot entre guillemets.\r\n" +
            "La restauration refuse d'ecraser un fichier deja present. Ouvrir Pelraren remettra ces plugins a l'ecart pour rejoindre le serveur.\r\n", Encoding.UTF8);
        return names.Count;
    }
    /// <summary>
    /// Moves the Plugins files found in a batch back into Data. The batch must be a direct child of
    /// the game's Arena-Compatibility-Backup folder.
    /// </summary>
    public static void Restore(string gameRoot, string batchPath)
    {
        string root = Root(gameRoot), parent = Path.Combine(root, "Arena-Compatibility-Backup");
        string directory = Path.GetFullPath(batchPath).TrimEnd(Path.DirectorySeparatorChar);
        // Comparing the batch's parent folder, ignoring case, rejects any other location,
        // including deeper subfolders.
        if (!string.Equals(Path.GetDirectoryName(directory), parent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Lot hors de la sauvegarde Pelraren.");
        PlainPath(directory);
        GameClosed();
        List<string> names = new List<string>();
        // A plugin already present in Data stops the call before any file moves, so the restore
        // never overwrites an existing file.
        foreach (string name in Plugins) if (File.Exists(Path.Combine(directory, name))) { PlainPath(Path.Combine(directory, name)); PlainPath(Path.Combine(root, "Data", name)); if (File.Exists(Path.Combine(root, "Data", name))) throw new IOException("Restauration arretee : fichier deja present : " + name); names.Add(name); }
        foreach (string name in names) { GameClosed(); File.Move(Path.Combine(directory, name), Path.Combine(root, "Data", name)); }
    }
}
