// Stand-in for the InputSimulator package's InputSimulator, which no registry here serves.
namespace WindowsInput;

public class InputSimulator
{
    public KeyboardSimulator Keyboard { get; } = new();
}
