using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Torvevex.Shared;

namespace LanvoVia;

/// <summary>
/// Watches low-level keyboard and mouse input while the game runs. Windows flags input that a
/// program injected, and a hand never presses at machine-even intervals, so either one is reported
/// together with the processes that could have caused it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InputBehaviorMonitor
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmXButtonDown = 0x020B;
    private const uint LlkhfInjected = 0x10;
    private const uint LlmhfInjected = 0x01;
    private const int MinTimingEvents = 20;
    private const double MaxAutomationStdDevMs = 3;

    private readonly ClientConfig _config;
    private readonly GuardRules _rules;
    private readonly object _gate = new();
    private readonly List<(bool Injected, long TimeMs)> _events = new();
    private readonly HashSet<int> _gameProcessIds = new();
    private Thread? _hookThread;

    // Held in fields: the hooks call these delegates, so the collector must not free them.
    private HookProc? _keyboardProc;
    private HookProc? _mouseProc;

    public InputBehaviorMonitor(ClientConfig config, GuardRules rules)
    {
        _config = config;
        _rules = rules;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    /// <summary>
    /// The guard disposes these processes after its scan, so only their ids are kept.
    /// </summary>
    public void SetGameProcesses(IEnumerable<Process> processes)
    {
        lock (_gate)
        {
            _gameProcessIds.Clear();
            foreach (var process in processes)
            {
                _gameProcessIds.Add(process.Id);
            }
        }
    }

    public void SetTrackedGamePid(int pid)
    {
        lock (_gate)
        {
            _gameProcessIds.Add(pid);
        }
    }

    /// <summary>
    /// Starts the hook thread once, and again when the previous one has ended.
    /// </summary>
    public void EnsureRunning()
    {
        lock (_gate)
        {
            if (_hookThread is { IsAlive: true })
            {
                return;
            }

            _hookThread = new Thread(RunHooks) { IsBackground = true, Name = "input-hooks" };
            _hookThread.Start();
        }
    }

    /// <summary>
    /// One key-down or button-down, with the hook's time stamp in milliseconds.
    /// </summary>
    internal void Record(bool injected, long timeMs)
    {
        lock (_gate)
        {
            _events.Add((injected, timeMs));
        }
    }

    /// <summary>
    /// Takes what was recorded since the last flush; nothing recorded, nothing sent.
    /// </summary>
    public async Task FlushReportsAsync(
        ApiClient api,
        string hwidHash,
        bool gameRunning,
        bool gameForeground,
        string context,
        CancellationToken ct)
    {
        List<(bool Injected, long TimeMs)> events;
        int[] gameIds;
        lock (_gate)
        {
            events = _events.ToList();
            _events.Clear();
            gameIds = _gameProcessIds.ToArray();
        }

        // Only input during a game run is reported; what came before is dropped.
        if (events.Count == 0 || !gameRunning)
        {
            return;
        }

        var injected = events.Count(e => e.Injected);
        if (injected > 0)
        {
            await ReportAsync(api, hwidHash, InputProcessCorrelationMode.InjectedInput, "input.injected", $"count={injected}", gameForeground, gameIds, context, ct)
                .ConfigureAwait(false);
        }

        if (events.Count < MinTimingEvents)
        {
            return;
        }

        var intervals = events.Zip(events.Skip(1), (a, b) => (double)(b.TimeMs - a.TimeMs)).ToList();
        var mean = intervals.Average();
        var stdDev = Math.Sqrt(intervals.Average(i => (i - mean) * (i - mean)));
        if (stdDev < MaxAutomationStdDevMs)
        {
            await ReportAsync(api, hwidHash, InputProcessCorrelationMode.AutomationTiming, "input.automation-timing", $"count={events.Count} meanIntervalMs={mean:0.##}", gameForeground, gameIds, context, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Names the best-ranked suspect at this moment; the correlation is null when the local scan
    /// profile is off, and the report is sent all the same.
    /// </summary>
    private async Task ReportAsync(
        ApiClient api,
        string hwidHash,
        InputProcessCorrelationMode mode,
        string eventType,
        string counts,
        bool gameForeground,
        int[] gameIds,
        string context,
        CancellationToken ct)
    {
        var correlation = GuardInjectProcessSnapshot.Capture(_config, _rules, gameForeground, gameIds, mode);
        var suspect = string.IsNullOrWhiteSpace(correlation?.PrimarySuspectProcessName) ? "none" : correlation!.PrimarySuspectProcessName;
        await api.PostInputBehaviorAsync(hwidHash, eventType, $"{eventType} {counts} primarySuspect={suspect}", correlation, context, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Low-level hooks are called on the thread that installed them, so this thread pumps messages
    /// until the process ends.
    /// </summary>
    private void RunHooks()
    {
        try
        {
            _keyboardProc = OnKeyboard;
            _mouseProc = OnMouse;
            var module = GetModuleHandle(null);
            var keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
            var mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
            if (keyboardHook == 0 && mouseHook == 0)
            {
                Console.Error.WriteLine($"input hooks not installed (error {Marshal.GetLastWin32Error()})");
                return;
            }

            try
            {
                while (GetMessage(out _, 0, 0, 0) > 0)
                {
                }
            }
            finally
            {
                UnhookWindowsHookEx(keyboardHook);
                UnhookWindowsHookEx(mouseHook);
            }
        }
        catch (Exception ex)
        {
            // Best effort: without user32 (as under Mono on Linux) the guard runs on unhooked.
            Console.Error.WriteLine($"input hooks unavailable: {ex.Message}");
        }
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0 && message is WmKeyDown or WmSysKeyDown)
        {
            var hook = Marshal.PtrToStructure<KeyboardHookData>(data);
            Record((hook.Flags & LlkhfInjected) != 0, hook.Time);
        }

        return CallNextHookEx(0, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmXButtonDown)
        {
            var hook = Marshal.PtrToStructure<MouseHookData>(data);
            Record((hook.Flags & LlmhfInjected) != 0, hook.Time);
        }

        return CallNextHookEx(0, code, message, data);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Message message, nint window, uint filterMin, uint filterMax);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
