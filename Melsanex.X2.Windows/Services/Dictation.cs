using System.Runtime.InteropServices;

namespace Melsanex.X2.Windows.Services;

/// Starts Windows dictation the way a keyboard does – Windows + H – so the system's own
/// speech recognition writes the words wherever the cursor is.
public static class Dictation
{
    private const int InputKeyboard = 1;
    private const uint KeyUp = 2;
    private const ushort VkLWin = 0x5B;
    private const ushort VkH = 0x48;

    [StructLayout(LayoutKind.Explicit)]
    private struct Input
    {
        [FieldOffset(0)]
        public int Type;
        /// <summary>
        /// On 64-bit the union begins at offset 8 after alignment padding; this layout assumes a
        /// 64-bit process.
        /// </summary>
        [FieldOffset(8)]
        public KeyInput Key;
        // The union's widest member is a mouse report; padding keeps the layout right.
        [FieldOffset(8)]
        private MousePad _pad;
    }
    private struct KeyInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint Extra;
    }
    private struct MousePad
    {
        public int X, Y;
        public uint Data, Flags, Time;
        public nint Extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    private static Input Key(ushort vk, bool up) => new()
    {
        Type = InputKeyboard,
        Key = new KeyInput { Vk = vk, Flags = up ? KeyUp : 0 },
    };

    /// Sends the keystroke; a short delivery is only logged.
    public static void Start()
    {
        try
        {
            // Key down for Windows and H, then release in reverse order so the Windows key is not
            // left held.
            var seq = new[] { Key(VkLWin, false), Key(VkH, false), Key(VkH, true), Key(VkLWin, true) };
            // SendInput checks the size argument against its own structure and rejects the call on
            // a mismatch.
            uint sent = SendInput((uint)seq.Length, seq, Marshal.SizeOf<Input>());
            // Returns the number of events inserted; a lower count means input was blocked, and
            // the error code is logged.
            if (sent != seq.Length)
                Log.Write("Dictation: SendInput sent fewer keys than asked (" + Marshal.GetLastWin32Error() + ")");
        }
        catch (Exception ex) { Log.Error("Dictation", ex); }
    }
}
