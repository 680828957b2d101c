using System;
using System.Diagnostics;

namespace CydaRen
{
internal static class DiscordAuth{
    /// <summary>
    /// Opens the address in the default browser; false when no browser could be started.
    /// </summary>
    internal static bool Open(string url){
        try{using(Process.Start(new ProcessStartInfo(url){UseShellExecute=true})){}return true;}
        catch{return false;}
    }
}
}
