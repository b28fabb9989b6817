/*
 * Number entry dialog: the keys edit the text box, and OK copies its text to Result and sets
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Shared.Wpf.Components;

namespace Shared.Wpf.Dialogs;

public partial class NumericKeypadDialog : BackofficeWindow
{
    public string Result { get; private set; }

    public NumericKeypadDialog(string text, string title)
    {
        InitializeComponent();
        Title = title;
        // Result starts as the given text, so a dialog closed without OK reports the original
        // text.
        Result = text;
        InputBox.Text = text;
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text;
        // A second "." is ignored, so "12.5" plus "." stays "12.5"; erasing empty text leaves it
        // empty.
        InputBox.Text = ((Button)e.Source).Content switch
        {
            "⌫" => text[..Math.Max(0, text.Length - 1)],
            "C" => string.Empty,
            "." when text.Contains('.') => text,
            string key => text + key,
            _ => text
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = InputBox.Text;
        DialogResult = true;
    }
}
