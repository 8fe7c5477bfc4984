using System.Runtime.InteropServices;

namespace Torvevex.Shared;

/// <summary>
/// Tells whether the game has focus, so the guard can weigh findings made while the player is in a
/// race. Without user32 (as under Mono on Linux) the call throws, and its caller catches that.
/// </summary>
public static class GameForegroundUtil
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    public static bool IsProcessInForeground(int processId)
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        _ = GetWindowThreadProcessId(hwnd, out var pid);
        return pid != 0 && pid == (uint)processId;
    }
}
