/*
 * Brings launcher-config.json up to date with the production server settings while keeping every
 * other key it already holds. The file is rewritten only when a required value differs, through a
 * temporary file that replaces the original and leaves a uniquely named backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
///  Preparation atomique de l'adresse de production avant chargement du premiere configuration deployee.
/// </summary>
public static class ArenaEndpoints
{
    /// <summary>
    /// Throws and leaves the file untouched when it is a reparse point or its JSON deserializes to
    /// null. A missing file is created holding only the required keys.
    /// </summary>
    public static void Prepare(string dir)
    {
        string path = Path.Combine(dir, "launcher-config.json");
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("La configuration Pelraren est un lien : migration interrompue.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        bool existing = File.Exists(path);
        string raw = existing ? File.ReadAllText(path) : null;
        Dictionary<string, object> values = existing
            ? serializer.Deserialize<Dictionary<string, object>>(raw)
            : new Dictionary<string, object>();
        if (values == null) throw new IOException("Configuration Pelraren invalide. Le fichier est conserve.");
        Dictionary<string, object> required = new Dictionary<string, object> {
            {"authBaseUrl","https://arena-server.example"},
            {"serverIp","203.0.113.10"},{"serverPort",7777},
            {"clientManifestUrl","https://arena-server.example/downloads/client-manifest.json"},
            {"gameFilesManifestUrl","https://arena-server.example/api/game-files/manifest.json"},
            {"launcherManifestUrl","https://arena-server.example/update/launcher-stable.json"}};
        bool changed = false;
        foreach(KeyValuePair<string,object> item in required)
        {
            object value;
            // Values are compared with object.Equals, so a key is rewritten when its type differs
            // too, for example a serverPort stored as the string "7777".
            if(values.TryGetValue(item.Key,out value) && object.Equals(value,item.Value)) continue;
            values[item.Key]=item.Value;changed=true;
        }
        if (!changed) return;
        string temp = path + ".migration-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses an existing temp name, and Flush(true) writes the bytes to disk
            // before the swap.
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(serializer.Serialize(values) + Environment.NewLine);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // A new GUID in each backup name means earlier backups are never overwritten.
            if (existing) File.Replace(temp, path, path + ".before-0.38.18-" + Guid.NewGuid().ToString("N") + ".bak");
            else File.Move(temp, path);
        }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }
}
