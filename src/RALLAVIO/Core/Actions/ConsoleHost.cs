/*
 * Starts a program in a new hidden Windows console, attaches the calling process to that console,
 * and then drives it like a user at the keyboard. Start runs Launch, which creates the child and
 * attaches, and then Resize; on failure it kills and disposes before rethrowing. After that,
 * ReadScreen reads the visible rows as text, while SendText, SendLine and SendKey write
 * key-down/key-up records into the console input buffer. Every method that touches the two console
 * handles does so under one lock. Dispose closes the handles and detaches the calling process from
 * the console. ConsoleKey turns names such as "ctrl+shift+up" into the virtual key, character and
 * control-state values that SendKey writes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace RALLAVIO.Core.Actions;

/// <summary>
///     Runs a command-line program in its own Windows console.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ConsoleHost : IDisposable
{
    /// <summary>
    /// Guards the screen and keyboard handles so Dispose cannot close them while another thread
    /// reads or writes; System.Threading.Lock allows re-entry, which SendLine needs when it calls
    /// SendText and SendKey.
    /// </summary>
    private readonly Lock _gate = new();
    private const int CreateNewConsole = 0x00000010;
    private const int StartfUseShowWindow = 0x00000001;
    private const short SwHide = 0;
    private nint _processHandle;
    private nint _threadHandle;
    private SafeFileHandle? _screen;
    private SafeFileHandle? _keyboard;
    private const uint Utf8CodePage = 65001;
    private const int GenericRead = unchecked((int)0x80000000);
    private const int GenericWrite = 0x40000000;
    private const int FileShareRead = 0x00000001;
    private const int FileShareWrite = 0x00000002;
    private const int OpenExisting = 3;
    private delegate bool ConsoleControlHandler(uint signal);
    /// <summary>
    /// Returning true for signal 0 (CTRL_C_EVENT) stops the host from exiting when SendKey raises
    /// Ctrl+C in the shared console; other signals still go to the next handler. The static field
    /// keeps the delegate alive after it is marshalled to native code.
    /// </summary>
    private static readonly ConsoleControlHandler IgnoreHostInterrupt = signal => signal == 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(ConsoleControlHandler handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint handle, out uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint signal, uint processGroup);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(string fileName, int access, int share, nint security, int creation, int flags, nint template);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScan(char character);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCP(uint codePage);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleOutputCP(uint codePage);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleScreenBufferSize(nint console, Coord size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleWindowInfo(nint console, [MarshalAs(UnmanagedType.Bool)] bool absolute, ref SmallRect window);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleScreenBufferInfo(nint console, out ConsoleScreenBufferInfo info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ReadConsoleOutputCharacter(nint console, [Out] char[] buffer, uint length, Coord origin, out uint read);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WriteConsoleInput(nint console, InputRecord[] records, uint length, out uint written);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(nint applicationName, nint commandLine, nint processAttributes, nint threadAttributes, [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, int creationFlags, nint environment, string currentDirectory, nint startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    public int ProcessId { get; private set; }
    /// <summary>
    /// WaitForSingleObject with a zero timeout only polls, and a result of 0 means the process
    /// object is signalled. With no handle, which is the case before Launch and after Dispose, the
    /// property reports true.
    /// </summary>
    public bool HasExited => _processHandle == 0 || WaitForSingleObject(_processHandle, 0) == 0;

    public static ConsoleHost Start(string fileName, string arguments, string workingDirectory, int columns, int rows)
    {
        var process = new ConsoleHost();
        try
        {
            process.Launch(fileName, arguments, workingDirectory);
            process.Resize(columns, rows);
            return process;
        }
        catch
        {
            // A child that was already created is terminated, and Dispose releases any handles
            // opened so far, before the original exception is rethrown.
            process.Kill();
            process.Dispose();
            throw;
        }
    }

    private unsafe void Launch(string fileName, string arguments, string workingDirectory)
    {
        var startupSize = Marshal.SizeOf<StartupInfo>();
        var startup = Marshal.AllocHGlobal(startupSize);
        // The program path is quoted so paths with spaces stay one token, and arguments are
        // appended unchanged; the string is passed as a native pointer because CreateProcess may
        // write into the command-line buffer.
        var commandLine = Marshal.StringToHGlobalUni("\"" + fileName + "\" " + arguments);
        try
        {
            var bytes = new Span<byte>((void*)startup, startupSize);
            // The whole STARTUPINFO block is zeroed first, so every field not set below is zero or
            // null.
            bytes.Clear();
            Marshal.StructureToPtr(new StartupInfo { cb = startupSize, dwFlags = StartfUseShowWindow, wShowWindow = SwHide }, startup, false);
            // CREATE_NEW_CONSOLE gives the child its own console instead of the caller's, and
            // STARTF_USESHOWWINDOW with SW_HIDE keeps that console window hidden; no handles are
            // inherited.
            if (!CreateProcess(nint.Zero, commandLine, nint.Zero, nint.Zero, false, CreateNewConsole,
                    nint.Zero, workingDirectory, startup, out var info))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            _processHandle = info.hProcess;
            _threadHandle = info.hThread;
            ProcessId = info.dwProcessId;
        }
        finally
        {
            Marshal.FreeHGlobal(startup);
            Marshal.FreeHGlobal(commandLine);
        }

        // This runs after the finally block, so the unmanaged buffers are already freed. If
        // attaching throws, the child is left running with its handles stored, and Start kills and
        // disposes it.
        AttachToChild();
    }

    private void AttachToChild()
    {
        // A process can be attached to only one console, so the caller first leaves its own; this
        // affects the whole host process, not just this instance.
        FreeConsole();
        Win32Exception? lastFailure = null;
        // The child's console may not exist yet right after CreateProcess, so attaching is tried
        // up to 40 times with 50 ms pauses, about two seconds in all, and the last Win32 error is
        // thrown if every attempt fails.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (AttachConsole(ProcessId))
            {
                if (!SetConsoleCtrlHandler(IgnoreHostInterrupt, true))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // CONOUT$ and CONIN$ name the active screen buffer and the input buffer of the
                // console now attached, which is the child's.
                _screen = OpenConsole("CONOUT$", GenericRead | GenericWrite);
                _keyboard = OpenConsole("CONIN$", GenericRead | GenericWrite);
                // Both code pages are set to UTF-8 (65001); the return values are not checked, so
                // a failure here does not stop the attach.
                SetConsoleCP(Utf8CodePage);
                SetConsoleOutputCP(Utf8CodePage);
                return;
            }

            lastFailure = new Win32Exception(Marshal.GetLastWin32Error());
            Thread.Sleep(50);
        }
        throw lastFailure ?? (Exception)new InvalidOperationException("Could not attach to the console.");
    }

    public void Resize(int columns, int rows)
    {
        using var _ = _gate.EnterScope();
        var screen = _screen;
        if (screen is null || screen.IsInvalid) return;
        var console = screen.DangerousGetHandle();
        var window = new SmallRect();
        // An all-zero rectangle first shrinks the window to one cell, because a buffer cannot be
        // made smaller than its current window; then the buffer is sized and the window grown to
        // fill it. For example, 120×30 gives a buffer of 120×30 and a window from (0,0) to
        // (119,29). Failures of these calls are ignored.
        SetConsoleWindowInfo(console, true, ref window);
        SetConsoleScreenBufferSize(console, new Coord { X = (short)columns, Y = (short)rows });
        var visible = new SmallRect { Left = 0, Top = 0, Right = (short)(columns - 1), Bottom = (short)(rows - 1) };
        SetConsoleWindowInfo(console, true, ref visible);
    }

    private static SafeFileHandle OpenConsole(string name, int access)
    {
        var handle = CreateFile(name, access, FileShareRead | FileShareWrite, nint.Zero,
            OpenExisting, 0, nint.Zero);
        // CreateFile signals failure with INVALID_HANDLE_VALUE (-1), not zero; on success the
        // SafeFileHandle owns the handle and closes it when disposed.
        if (handle == new nint(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return new SafeFileHandle(handle, true);
    }

    public IReadOnlyList<string> ReadScreen()
    {
        using var _ = _gate.EnterScope();
        var screen = _screen;
        // An unattached or disposed host, or a failed buffer query, yields an empty list rather
        // than an exception.
        if (screen is null || screen.IsInvalid || !GetConsoleScreenBufferInfo(screen.DangerousGetHandle(), out var info)) return [];
        var left = info.srWindow.Left;
        var top = info.srWindow.Top;
        // Only the visible window is read, not the whole buffer; for example, a window with Left 0
        // and Right 79 gives a width of 80 characters per row.
        var width = info.srWindow.Right - left + 1;
        var height = info.srWindow.Bottom - top + 1;
        if (width <= 0 || height <= 0) return [];
        var lines = new List<string>(height);
        var buffer = new char[width];
        for (var row = 0; row < height; row++)
        {
            var origin = new Coord { X = left, Y = (short)(top + row) };
            // A row whose read fails becomes an empty string, so the result still has exactly one
            // entry per visible row; trailing spaces are trimmed from every row.
            if (!ReadConsoleOutputCharacter(screen.DangerousGetHandle(), buffer, (uint)width, origin, out var read))
                read = 0;
            lines.Add(new string(buffer, 0, (int)read).TrimEnd());
        }
        return lines;
    }

    public void SendText(string text)
    {
        // Empty text returns before the lock and the attach check, so it succeeds even when
        // nothing is attached.
        if (text.Length == 0) return;
        using var _ = _gate.EnterScope();
        var keyboard = _keyboard;
        if (keyboard is null || keyboard.IsInvalid) throw new InvalidOperationException("The console is not attached.");
        var records = new List<InputRecord>(text.Length * 2);
        foreach (var character in text)
        {
            // VkKeyScan maps the character through the current keyboard layout; -1 means no key
            // produces it. Each UTF-16 code unit is sent on its own, so a surrogate pair becomes
            // two key pairs.
            var virtualInput = VkKeyScan(character);
            if (virtualInput == -1)
            {
                // Preserve a useful fallback for unmapped Unicode scalar values. Windows console
                // apps still receive the UTF-16 code unit, but ordinary Latin input uses VK/Scan.
                records.Add(KeyRecord(character, true));
                records.Add(KeyRecord(character, false));
                continue;
            }
            // The low byte is the virtual key and bit 0x100 means Shift is needed; for example,
            // 'A' on a US layout gives 0x141, which is VK 0x41 with Shift. Map type 0 turns the
            // virtual key into a scan code, and 0x0010 is SHIFT_PRESSED.
            var virtualKey = (ushort)(virtualInput & 0xff);
            var shift = (virtualInput & 0x100) != 0;
            var scanCode = (ushort)MapVirtualKey(virtualKey, 0);
            var control = shift ? 0x0010 : 0;
            records.Add(KeyRecord(character, true, virtualKey, control, scanCode));
            records.Add(KeyRecord(character, false, virtualKey, control, scanCode));
        }
        var input = records.ToArray();
        // All the records for the text are written in one call, two per character: down, then up.
        if (!WriteConsoleInput(keyboard.DangerousGetHandle(), input, (uint)input.Length, out var _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void SendLine(string line)
    {
        using var _ = _gate.EnterScope();
        // Normalise every EOL flavour to a logical newline before typing it.
        var parts = line.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        foreach (var part in parts)
        {
            SendText(part);
            SendKey("enter");
        }
    }

    public void SendKey(string name)
    {
        // The name is parsed before the lock is taken, so a bad name throws ArgumentException
        // without blocking other callers.
        var (virtualKey, character, control) = ConsoleKey.Parse(name);
        var scanCode = (ushort)MapVirtualKey(virtualKey, 0);
        using var _ = _gate.EnterScope();
        var keyboard = _keyboard;
        if (keyboard is null || keyboard.IsInvalid) throw new InvalidOperationException("The console is not attached.");
        // With processed input enabled (the default) Ctrl+C is raised as a console
        // control event instead of being written as a key record.
        if (name.Equals("ctrl+c", StringComparison.OrdinalIgnoreCase))
        {
            if (!GetConsoleMode(keyboard.DangerousGetHandle(), out var mode))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Bit 0x0001 is ENABLE_PROCESSED_INPUT. Group 0 sends CTRL_C_EVENT to every process
            // sharing the console, this host included, which is why IgnoreHostInterrupt is
            // installed when attaching. Without processed input, Ctrl+C falls through and is
            // written as an ordinary key record.
            if ((mode & 0x0001) != 0)
            {
                if (!GenerateConsoleCtrlEvent(0, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return;
            }
        }
        var input = new[]
        {
            KeyRecord(character, true, virtualKey, control, scanCode),
            KeyRecord(character, false, virtualKey, control, scanCode),
        };
        if (!WriteConsoleInput(keyboard.DangerousGetHandle(), input, (uint)input.Length, out var _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// EventType 1 marks a KEY_EVENT record; the parameters left at their defaults give a record
    /// that carries only the character, with no virtual key, scan code or modifier state.
    /// </summary>
    private static InputRecord KeyRecord(char character, bool down, ushort virtualKey = 0, int control = 0, ushort scanCode = 0) => new()
    {
        EventType = 1,
        KeyDown = down ? 1 : 0,
        RepeatCount = 1,
        VirtualKeyCode = virtualKey,
        VirtualScanCode = scanCode,
        Character = character,
        ControlKeyState = control,
    };

    /// <summary>Last-resort cleanup for this exact child only.</summary>
    public void Kill()
    {
        // The child is terminated with exit code 1 without waiting for it to end, and nothing
        // happens when no child was created.
        if (_processHandle != 0) TerminateProcess(_processHandle, 1);
    }

    /// <summary>
    /// Dispose does not terminate the child; it only releases this host's handles to it and leaves
    /// the console, and afterwards HasExited reports true because the process handle is cleared.
    /// </summary>
    public void Dispose()
    {
        using (_gate.EnterScope()) { _screen?.Dispose(); _screen = null; _keyboard?.Dispose(); _keyboard = null; }
        if (_threadHandle != 0) { CloseHandle(_threadHandle); _threadHandle = 0; }
        if (_processHandle != 0) { CloseHandle(_processHandle); _processHandle = 0; }
        // Leave the calling console detached from the disposable child console.
        FreeConsole();
    }

    /// <summary>
    /// Field order and sizes follow the native STARTUPINFOW layout, because Launch marshals this
    /// struct into raw memory whose size is passed in cb.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }
    private struct ProcessInformation { public nint hProcess; public nint hThread; public int dwProcessId; public int dwThreadId; }
    [StructLayout(LayoutKind.Sequential)] private struct Coord { public short X; public short Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SmallRect { public short Left; public short Top; public short Right; public short Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ConsoleScreenBufferInfo
    {
        public Coord dwSize, dwCursorPosition;
        public short wAttributes;
        public SmallRect srWindow;
        public Coord dwMaximumWindowSize;
    }
    /// <summary>
    /// Mirrors INPUT_RECORD holding a KEY_EVENT_RECORD: the two-byte Padding places KeyDown at
    /// offset 4, giving the 20-byte native record size that WriteConsoleInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InputRecord
    {
        public short EventType, Padding;
        public int KeyDown;
        public short RepeatCount;
        public ushort VirtualKeyCode, VirtualScanCode;
        public char Character;
        public int ControlKeyState;
    }
}

/// <summary>
///     One logical console keypress, parsed from textual form and replayed as an
///     up/down pair. It is meant for interactive applications that drive their own
///     screen buffer: selection menus, cursor navigation, confirmation prompts. A bare
///     character or name becomes a plain key; <c>ctrl</c>/<c>alt</c>/<c>shift</c>
///     prefixes become a modifier bit so control bytes can be represented without
///     writing raw terminal escape sequences by hand.
/// </summary>
public readonly record struct ConsoleKey(ushort VirtualKey, char Character, int ControlState)
{
    public static ConsoleKey Parse(string combo)
    {
        // The input is lower-cased and split on '+': every part but the last must be ctrl, alt or
        // shift, and the last part names the key. An empty string or "+" leaves an empty part,
        // which is rejected with ArgumentException.
        var parts = combo.ToLowerInvariant().Split('+');
        var modifiers = 0;
        // Modifier bits are combined with OR, so a repeated modifier has no extra effect: 0x08 is
        // LEFT_CTRL_PRESSED, 0x02 is LEFT_ALT_PRESSED and 0x10 is SHIFT_PRESSED.
        foreach (var part in parts[..^1])
            modifiers |= part switch
            {
                "ctrl" => 0x08,
                "alt" => 0x02,
                "shift" => 0x10,
                _ => throw new ArgumentException("Unknown console modifier.", nameof(combo)),
            };
        var key = parts[^1];
        // Navigation keys are flagged as extended and carry no character. A single ASCII letter or
        // digit uses its upper-case code as the virtual key, because VK codes for A–Z and 0–9
        // equal those ASCII codes; for example, "q" gives VK 0x51 and character 'q'.
        var (virtualKey, character, extended) = key switch
        {
            "up" => ((ushort)0x26, '\0', true),
            "down" => ((ushort)0x28, '\0', true),
            "left" => ((ushort)0x25, '\0', true),
            "right" => ((ushort)0x27, '\0', true),
            "home" => ((ushort)0x24, '\0', true),
            "end" => ((ushort)0x23, '\0', true),
            "delete" => ((ushort)0x2e, '\0', true),
            "pageup" => ((ushort)0x21, '\0', true),
            "pagedown" => ((ushort)0x22, '\0', true),
            "enter" => ((ushort)0x0d, '\r', false),
            "escape" => ((ushort)0x1b, '\x1b', false),
            "tab" => ((ushort)0x09, '\t', false),
            "backspace" => ((ushort)0x08, '\b', false),
            "space" => ((ushort)0x20, ' ', false),
            _ when key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) => ((ushort)char.ToUpperInvariant(key[0]), key[0], false),
            _ => throw new ArgumentException("Unknown console key.", nameof(combo)),
        };
        // Ctrl+letter carries the matching control character.
        if ((modifiers & 0x08) != 0 && key.Length == 1 && key[0] is >= 'a' and <= 'z')
            character = (char)(key[0] - 'a' + 1);
        else if ((modifiers & 0x10) != 0) character = char.ToUpperInvariant(character);
        // Extended keys add 0x100 (ENHANCED_KEY) to the state. For example, "ctrl+shift+up" gives
        // VK 0x26, character '\0' and state 0x118, while "ctrl+c" gives character 3, because 'c' -
        // 'a' + 1 = 3, and state 0x08.
        return new ConsoleKey(virtualKey, character, modifiers | (extended ? 0x100 : 0));
    }
}
