using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// The global hotkeys. A key chord is taken from every other app with RegisterHotKey, so a game
/// doesn't also act on it; with pass-through on (or for a mouse side button, which RegisterHotKey
/// can't take) a low-level hook watches the input instead and lets it go on to the game, unless
/// pass-through is off. Chords are kept as text like "Ctrl+Shift+F9" or "Mouse4".
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8, ModNoRepeat = 0x4000;
    const int WmHotkey = 0x0312;
    const int WhKeyboardLl = 13, WhMouseLl = 14;
    const int WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105;
    const int WmMButtonDown = 0x207, WmMButtonUp = 0x208, WmXButtonDown = 0x20B, WmXButtonUp = 0x20C;
    const uint VkMButton = 0x04, VkXButton1 = 0x05, VkXButton2 = 0x06;

    /// <summary>Let the game get the key too. Read when a key is registered, so set it first.</summary>
    public bool PassThrough { get; set; }

    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    readonly List<Chord> chords = [];
    readonly HashSet<uint> held = [];   // keys down now, so a held key fires once, not on each repeat
    HwndSource? window;
    IntPtr keyboardHook, mouseHook;
    HookProc? keyboardProc, mouseProc;  // kept alive while Windows holds them
    int nextId = 1;

    sealed record Chord(uint Modifiers, uint Key, Action Action, int Id, bool Hooked);

    /// <summary>Binds spec to action; InvalidOperationException (its message for the person) when it can't.</summary>
    public void Register(string spec, Action action)
    {
        var (modifiers, key) = Parse(spec);
        // The same chord for two jobs (clip and bookmark share one by default) works once, for the first.
        if (chords.Any(c => c.Modifiers == modifiers && c.Key == key)) return;
        bool mouse = key is VkMButton or VkXButton1 or VkXButton2;
        if (mouse || PassThrough)
        {
            chords.Add(new Chord(modifiers, key, action, 0, true));
            if (mouse) mouseHook = mouseHook != IntPtr.Zero ? mouseHook : SetHook(WhMouseLl, mouseProc ??= OnMouse);
            else keyboardHook = keyboardHook != IntPtr.Zero ? keyboardHook : SetHook(WhKeyboardLl, keyboardProc ??= OnKeyboard);
            return;
        }
        window ??= NewWindow();
        int id = nextId++;
        if (!RegisterHotKey(window.Handle, id, modifiers | ModNoRepeat, key))
            throw new InvalidOperationException(Loc.F("hotkeys.0.is.taken.by.another.app", Text(modifiers, key)));
        chords.Add(new Chord(modifiers, key, action, id, false));
    }

    public void UnregisterAll()
    {
        foreach (var chord in chords.Where(c => !c.Hooked))
            UnregisterHotKey(window!.Handle, chord.Id);
        chords.Clear();
        held.Clear();
        if (keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(keyboardHook); keyboardHook = IntPtr.Zero; }
        if (mouseHook != IntPtr.Zero) { UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; }
    }

    public void Dispose()
    {
        UnregisterAll();
        window?.Dispose();
        window = null;
    }

    public static bool IsKeyDown(uint key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

    // ---- text

    /// <summary>
    /// "Ctrl+Alt+F9" into RegisterHotKey's modifier flags and virtual key; any case and spacing.
    /// InvalidOperationException when it isn't one modifier set and one key.
    /// </summary>
    public static (uint Modifiers, uint Key) Parse(string spec)
    {
        uint modifiers = 0, key = 0;
        var parts = spec.Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            uint flag = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModControl,
                "alt" => ModAlt,
                "shift" => ModShift,
                "win" or "windows" => ModWin,
                _ => 0,
            };
            if (flag != 0 && (modifiers & flag) == 0) { modifiers |= flag; continue; }
            if (key == 0 && flag == 0 && KeyOf(part) is { } vk) { key = vk; continue; }
            throw new InvalidOperationException(Loc.F("hotkeys.0.is.not.a.key.pov.knows", spec));
        }
        if (key == 0) throw new InvalidOperationException(Loc.F("hotkeys.0.is.not.a.key.pov.knows", spec));
        return (modifiers, key);
    }

    /// <summary>A pressed chord as its text; null for a lone modifier or a key without a name here.</summary>
    public static string? Format(ModifierKeys modifiers, Key key)
    {
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin or Key.System or Key.None)
            return null;
        return Text(Flags(modifiers), (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    /// <summary>A mouse button with the modifiers held, as text ("Ctrl+Mouse4").</summary>
    public static string FormatMouse(ModifierKeys modifiers, MouseButton button) =>
        Text(Flags(modifiers), button switch
        {
            MouseButton.XButton1 => VkXButton1,
            MouseButton.XButton2 => VkXButton2,
            _ => VkMButton,
        })!;

    static uint Flags(ModifierKeys m) =>
        (m.HasFlag(ModifierKeys.Control) ? ModControl : 0) | (m.HasFlag(ModifierKeys.Alt) ? ModAlt : 0)
        | (m.HasFlag(ModifierKeys.Shift) ? ModShift : 0) | (m.HasFlag(ModifierKeys.Windows) ? ModWin : 0);

    /// <summary>Modifier flags and a virtual key as the text Parse reads back; null for a key without a name.</summary>
    public static string? Text(uint modifiers, uint key)
    {
        if (NameOf(key) is not { } name) return null;
        var parts = new List<string>();
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        if ((modifiers & ModWin) != 0) parts.Add("Win");
        parts.Add(name);
        return string.Join("+", parts);
    }

    static readonly (uint Key, string Name)[] Named =
    [
        (VkMButton, "Mouse3"), (VkXButton1, "Mouse4"), (VkXButton2, "Mouse5"),
        (0x08, "Backspace"), (0x09, "Tab"), (0x0D, "Enter"), (0x13, "Pause"), (0x14, "CapsLock"), (0x1B, "Esc"),
        (0x20, "Space"), (0x21, "PageUp"), (0x22, "PageDown"), (0x23, "End"), (0x24, "Home"),
        (0x25, "Left"), (0x26, "Up"), (0x27, "Right"), (0x28, "Down"), (0x2C, "PrintScreen"), (0x2D, "Insert"), (0x2E, "Delete"),
        (0x6A, "NumMultiply"), (0x6B, "NumPlus"), (0x6D, "NumMinus"), (0x6E, "NumDecimal"), (0x6F, "NumDivide"),
        (0x90, "NumLock"), (0x91, "ScrollLock"),
        (0xBA, "Semicolon"), (0xBB, "Equals"), (0xBC, "Comma"), (0xBD, "Minus"), (0xBE, "Period"), (0xBF, "Slash"),
        (0xC0, "Backtick"), (0xDB, "LeftBracket"), (0xDC, "Backslash"), (0xDD, "RightBracket"), (0xDE, "Quote"),
    ];

    static string? NameOf(uint key) => key switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        _ => Named.FirstOrDefault(n => n.Key == key).Name,
    };

    static uint? KeyOf(string name)
    {
        var upper = name.ToUpperInvariant();
        if (upper.Length == 1 && upper[0] is >= '0' and <= '9' or >= 'A' and <= 'Z') return upper[0];
        if (upper.Length > 3 && upper.StartsWith("NUM") && uint.TryParse(upper[3..], out var n) && n <= 9) return 0x60 + n;
        if (upper.Length > 1 && upper[0] == 'F' && uint.TryParse(upper[1..], out var f) && f is >= 1 and <= 24) return 0x6F + f;
        foreach (var (key, known) in Named)
            if (known.Equals(name, StringComparison.OrdinalIgnoreCase)) return key;
        return null;
    }

    // ---- Windows

    HwndSource NewWindow()
    {
        // A message-only window: it exists to receive WM_HOTKEY and is never shown.
        var source = new HwndSource(new HwndSourceParameters("POV hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg == WmHotkey && chords.FirstOrDefault(c => !c.Hooked && c.Id == wParam.ToInt32()) is { } chord)
            {
                handled = true;
                chord.Action();
            }
            return IntPtr.Zero;
        });
        return source;
    }

    static IntPtr SetHook(int kind, HookProc proc)
    {
        var hook = SetWindowsHookEx(kind, proc, GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) throw new InvalidOperationException(Loc.T("hotkeys.the.input.hook.could.not.start"));
        return hook;
    }

    static uint HeldModifiers() =>
        (IsKeyDown(0x11) ? ModControl : 0) | (IsKeyDown(0x12) ? ModAlt : 0) | (IsKeyDown(0x10) ? ModShift : 0)
        | (IsKeyDown(0x5B) || IsKeyDown(0x5C) ? ModWin : 0);

    /// <summary>True when the press was a hotkey and is kept from the game.</summary>
    bool Pressed(uint key, bool down)
    {
        if (!down) return held.Remove(key) && !PassThrough && chords.Any(c => c.Hooked && c.Key == key);
        bool repeat = !held.Add(key);
        var modifiers = HeldModifiers();
        var chord = chords.FirstOrDefault(c => c.Hooked && c.Key == key && c.Modifiers == modifiers);
        if (chord == null) { held.Remove(key); return false; }
        // The hook must answer fast, or Windows drops it: the work runs after it returns.
        if (!repeat) dispatcher.BeginInvoke(chord.Action);
        return !PassThrough;
    }

    IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            int msg = message.ToInt32();
            uint key = (uint)Marshal.ReadInt32(data);   // KBDLLHOOKSTRUCT.vkCode
            if (msg is WmKeyDown or WmSysKeyDown or WmKeyUp or WmSysKeyUp
                && Pressed(key, msg is WmKeyDown or WmSysKeyDown))
                return 1;
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            int msg = message.ToInt32();
            if (msg is WmXButtonDown or WmXButtonUp or WmMButtonDown or WmMButtonUp)
            {
                // MSLLHOOKSTRUCT.mouseData (after the 8-byte point) holds XBUTTON1 or 2 in its high word.
                uint key = msg is WmMButtonDown or WmMButtonUp ? VkMButton
                    : (Marshal.ReadInt32(data, 8) >> 16) == 1 ? VkXButton1 : VkXButton2;
                if (Pressed(key, msg is WmXButtonDown or WmMButtonDown)) return 1;
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string? name);
}
