/*
 * Coordinates microphone use with an external voice bridge through two named shared-memory blocks.
 * It reads the bridge's block to see whether the bridge is connected and writes its own block to
 * claim the microphone while a job holds the lease. Start records the owner and renews the claim
 * every 250 ms with a tick deadline one second ahead. The deadline is written as zero once the
 * game loses focus, the bridge disconnects or Stop clears the owner.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

// Protocole local partagé avec le bridge LiveKit. Le tick 0 signifie "rendre le micro libre".
internal static class ArenaVoiceLease
{
    private static readonly object Gate = new object();
    private static string owner;
    /// <summary>
    /// Swappable check for whether the game window has focus; Active, Start and every renewal use
    /// it.
    /// </summary>
    internal static Func<bool> Foreground = InGame;
    private static Timer timer;
    private static MemoryMappedFile map;
    private static MemoryMappedViewAccessor view;

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    internal static bool InGame() {
        try {
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            // Compares the foreground window's process name with SkyrimSE; any failure counts as
            // not in game.
            return String.Equals(Process.GetProcessById((int)pid).ProcessName, "SkyrimSE", StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }
    internal static bool Connected() {
        try {
            using (var m = MemoryMappedFile.OpenExisting("Local\\ArenaVoiceLiveKitV2", MemoryMappedFileRights.Read))
            using (var v = m.CreateViewAccessor(0, 40, MemoryMappedFileAccess.Read))
                return v.ReadUInt32(0) == 0x41564F49 && v.ReadUInt32(4) == 2 && v.ReadInt32(32) != 0 && v.ReadInt32(36) != 0;
        } catch { return false; }
    }
    internal static bool Active() { lock (Gate) return owner != null && Foreground() && Connected(); }
    internal static bool Start(string id) {
        lock (Gate) {
            if (!Foreground() || !Connected()) return false;
            // The block is created once and kept for the rest of the process.
            if (view == null) { map = MemoryMappedFile.CreateOrOpen("Local\\ArenaIncantationVoice3844", 16); view = map.CreateViewAccessor(); }
            owner = id;
            if (timer != null) timer.Dispose();
            Renew(null);
            timer = new Timer(Renew, null, 250, 250);
            return true;
        }
    }
    private static void Renew(object unused) { lock (Gate) {
        if (view == null) return;
        view.Write(0, 0x41494E43u);
        // Writes a deadline one second past the current tick count while the lease holds, or zero
        // to free the microphone.
        view.Write(4, (uint)(owner != null && Foreground() && Connected() ? unchecked(Environment.TickCount + 1000) : 0));
    } }
    internal static void Stop(string id) { lock (Gate) {
        // Stopping with another job's id does nothing, and a null id stops any owner.
        if (id != null && owner != id) return;
        owner = null;
        if (timer != null) { timer.Dispose(); timer = null; }
        if (view != null) view.Write(4, 0u);
    } }
}
