// Stand-in for the InputSimulator package's keyboard simulator, which no registry here serves.
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput;

public class KeyboardSimulator
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 2;

    public void KeyPress(VirtualKeyCode keyCode)
    {
        Input[] inputs =
        [
            new() { Type = InputKeyboard, Keyboard = new() { VirtualKey = (ushort)keyCode } },
            new() { Type = InputKeyboard, Keyboard = new() { VirtualKey = (ushort)keyCode, Flags = KeyEventKeyUp } }
        ];
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public KeyboardInput Keyboard;
    }

    // Padded to the size of MOUSEINPUT, the largest member of the INPUT union.
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
        public uint Padding1;
        public uint Padding2;
    }
}
