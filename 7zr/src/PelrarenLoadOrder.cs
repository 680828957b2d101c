/*
 * Keeps a dedicated game copy's plugins to a fixed approved list. Prepare moves each unapproved
 * .esm, .esp or .esl out of its Data folder into a hash-keyed archive beside it and logs each move
 * in a restore report. PrepareList rewrites a plugins.txt so that only comment lines and the
 * approved names, each marked active, remain. Both refuse to act while a game or loader process
 * runs, checking again between steps, and they reject any path where the entry itself or an
 * existing ancestor is a reparse point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class PelrarenLoadOrder {
  /// <summary>
  /// Delegate that every Closed call consults. It defaults to the process scan below and can be
  /// reassigned from within the assembly.
  /// </summary>
  internal static Func<bool> IsGameRunning = GameRunning;
  /// <summary>
  /// PrepareList writes these names in this array order, each prefixed with an asterisk.
  /// </summary>
  public static readonly string[] Approved = new[]{
    "Skyrim.esm",
    "Update.esm",
    "Dawnguard.esm",
    "HearthFires.esm",
    "Dragonborn.esm",
    "ArenaTextiles.esp",
    "PelrarenSupport01.esp",
    "Vanilla CS.esp",
    "TerrainHelper.esp",
    "JKs Skyrim.esp",
    "JKs Skyrim - Rob's Bug Fixes.esp",
    "JK's Raven Rock.esp",
    "JK's Tel Mithryn.esp",
    "JK's Sleeping Giant Inn.esp",
    "JK's Riverwood Trader.esp",
    "JK's Belethor's General Goods.esp",
    "JK's Warmaiden's.esp",
    "JK's The Bannered Mare.esp",
    "JK's Dragonsreach.esp",
    "JKs The Drunken Huntsman.esp",
    "JK's Arcadia's Cauldron.esp",
    "JK's Temple of Kynareth.esp",
    "JK's Angelines Aromatics.esp",
    "JK's The Winking Skeever.esp",
    "JK's Bits and Pieces.esp",
    "JK's Radiant Raiment.esp",
    "JK's Blue Palace.esp",
    "JK's Temple of the Divines.esp",
    "JK's Candlehearth Hall.esp",
    "JK's White Phial.esp",
    "JK's Sadris Used Wares.esp",
    "JK's New Gnisis Cornerclub.esp",
    "JK's Palace of the Kings.esp",
    "JK's Temple of Talos.esp",
    "JK's Bee and Barb.esp",
    "JK's Elgrims Elixirs.esp",
    "JK's The Pawned Prawn.esp",
    "JK's The Ragged Flagon.esp",
    "JK's Mistveil Keep.esp",
    "JK's Temple of Mara.esp",
    "JK's Haelga's Bunkhouse.esp",
    "JK's Silver-Blood Inn.esp",
    "JK's Arnleif and Sons Trading Company.esp",
    "JK's The Hag's Cure.esp",
    "JK's Understone Keep.esp",
    "JK's Temple of Dibella.esp",
    "JK's Jorrvaskr.esp",
    "JK's High Hrothgar.esp",
    "JK's Sky Haven Temple.esp",
    "JK's College of Winterhold.esp",
    "JK's Septimus Signus's Outpost.esp",
    "JK's Sinderion's Field Laboratory.esp",
    "JK's The Bards College.esp",
    "JK's Castle Dour.esp",
    "JK's Fort Dawnguard.esp",
    "JK's Castle Volkihar.esp",
    "JK's Dark Brotherhood Sanctuary.esp",
    "JK's Nightingale Hall.esp",
    "JK's Thieves Guild.esp",
    "JK's Nightgate Inn.esp",
    "Scriptfreeshipsailing.esp",
    "TheEyesOfBeauty.esp",
    "ArenaDremora.esp",
    "PlayableDragon.esp",
    "RaceMenu.esp",
    "RaceMenuPlugin.esp"
  };
  /// <summary>
  /// Case-insensitive lookup over Approved, so a file name that differs only in letter case still
  /// counts as approved.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<string> Allowed = new System.Collections.Generic.HashSet<string>(Approved, StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Returns true as soon as any process with either name exists. Each process object is disposed,
  /// including the one that triggers the early return.
  /// </summary>
  static bool GameRunning(){foreach(var n in new[]{"SkyrimSE","skse64_loader"})foreach(var p in Process.GetProcessesByName(n))using(p){return true;}return false;}
  static void Closed(){if(IsGameRunning())throw new IOException("Fermez Skyrim avant de préparer les extensions Pelraren.");}
  /// <summary>
  /// Walks from the full path up through GetDirectoryName until it yields null or empty at the
  /// root. Parts that do not exist are skipped, so a destination that has not been created yet
  /// still passes when no existing ancestor is a link.
  /// </summary>
  static void Plain(string path){var f=Path.GetFullPath(path);while(!string.IsNullOrEmpty(f)){if((File.Exists(f)||Directory.Exists(f))&&(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new IOException("Lien de fichier ou dossier refusé lors de la préparation des extensions.");f=Path.GetDirectoryName(f);}}
  /// <summary>
  /// Lowercase hex SHA-256 with no separators, 64 characters long. It serves both as an archive
  /// subfolder name and as the value used to compare copies.
  /// </summary>
  static string Hash(string file){using(var sha=SHA256.Create())using(var input=File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The extension test ignores case. A file without an extension yields an empty string and is not
  /// treated as a plugin.
  /// </summary>
  static bool Plugin(string file){var ext=Path.GetExtension(file);return string.Equals(ext,".esm",StringComparison.OrdinalIgnoreCase)||string.Equals(ext,".esp",StringComparison.OrdinalIgnoreCase)||string.Equals(ext,".esl",StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// Refuses any folder whose last part is not the Pelraren copy name, so the single-player install is
  /// never touched. Trailing separators are trimmed first so the name check sees the folder itself.
  /// </summary>
  public static int Prepare(string root){var full=Path.GetFullPath(root);root=full.TrimEnd('\\','/');if(!string.Equals(Path.GetFileName(root),"Skyrim Special Edition - Pelraren",StringComparison.OrdinalIgnoreCase))throw new IOException("Le dossier du jeu solo est protégé.");Closed();Plain(root);string data=Path.Combine(root,"Data");Plain(data);if(!File.Exists(Path.Combine(root,"SkyrimSE.exe"))||!Directory.Exists(data))throw new IOException("Copie Pelraren incomplète.");
    // Only top-level files in Data are scanned. Approved plugins and non-plugin files stay in
    // place.
    var extras=new System.Collections.Generic.List<string>();foreach(var f in Directory.GetFiles(data)){if(Plugin(f)&&!Allowed.Contains(Path.GetFileName(f))){Plain(f);extras.Add(f);}}
    // With nothing to move, no archive folder or report is created.
    if(extras.Count==0)return 0;
    // This first pass checks every planned destination before anything is created, so a link there
    // aborts the run before any file moves.
    var archive=Path.Combine(root,"Pelraren-DisabledPlugins");Plain(archive);foreach(var f in extras){string target=Path.Combine(archive,Hash(f),Path.GetFileName(f));Plain(target);}
    string report=Path.Combine(archive,"RESTAURATION.txt");Plain(report);Closed();Directory.CreateDirectory(archive);
    // Each plugin goes to archive/<hash>/<name>, so two different files with the same name land in
    // separate folders. If an identical copy is already there, the source is hashed again and
    // deleted only when it is unchanged since the first hash. A differing copy at that path stops
    // the run.
    foreach(var f in extras){Closed();Plain(f);string h=Hash(f);string target=Path.Combine(archive,h,Path.GetFileName(f));Plain(target);if(File.Exists(target)&&Hash(target)!=h)throw new IOException("Sauvegarde d'extension incohérente : "+Path.GetFileName(f));Directory.CreateDirectory(Path.GetDirectoryName(target));File.AppendAllText(report,DateTime.UtcNow.ToString("o")+" Pelraren 0.39.79\r\nOrigine : "+f+"\r\nSauvegarde : "+target+"\r\nSHA256 : "+h+"\r\nExtension extérieure à la liste du serveur, conservée hors de Data. Ne pas restaurer dans Pelraren sans mise à jour de compatibilité. Le jeu solo reste inchangé.\r\n\r\n",new UTF8Encoding(false));Closed();Plain(f);Plain(target);if(!File.Exists(target))File.Move(f,target);else{if(Hash(f)!=h)throw new IOException("Extension modifiée pendant la préparation.");File.Delete(f);} }
    // Counts plugins removed from Data, whether they were moved or dropped as duplicates.
    return extras.Count;}
  /// <summary>
  /// Keeps only lines that begin with # after leading whitespace, then appends the approved names
  /// joined with CRLF and a trailing CRLF. It returns false without writing when the content is
  /// unchanged. A backup is made only if none exists, so the earliest original is kept. The new
  /// text goes to a temporary file that replaces the target, and finally removes any leftover
  /// temporary file.
  /// </summary>
  public static bool PrepareList(string path=null){Closed();path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Skyrim Special Edition - Arena","plugins.txt");Plain(path);var current=File.Exists(path)?File.ReadAllText(path):"";var lines=new System.Collections.Generic.List<string>();foreach(var line in current.Replace("\r\n","\n").Split('\n'))if(line.TrimStart().StartsWith("#"))lines.Add(line);foreach(var name in Approved)lines.Add("*"+name);string output=string.Join("\r\n",lines)+"\r\n";if(current==output)return false;string backup=path+".before-pelraren3963.bak";Plain(backup);Closed();Directory.CreateDirectory(Path.GetDirectoryName(path));if(File.Exists(path)&&!File.Exists(backup))File.Copy(path,backup);string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,output,new UTF8Encoding(false));Closed();Plain(path);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}return true;}
}
