// Stand-in for the InputSimulator package's VirtualKeyCode, which no registry here serves.
namespace WindowsInput.Native;

public enum VirtualKeyCode : ushort
{
    RETURN = 0x0D
}
