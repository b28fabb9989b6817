/*
 * Text entry dialog with a key grid built in the constructor. Each character in KeyRows becomes
 * one button, clicks edit the text box, and OK copies its text to Result and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Shared.Wpf.Components;

namespace Shared.Wpf.Dialogs;

public partial class OnScreenKeyboardDialog : BackofficeWindow
{
    /// <summary>
    /// Each character becomes its own key, giving four rows of 10, 10, 10 and 11 keys.
    /// </summary>
    private static readonly string[] KeyRows = ["1234567890", "QWERTYUIOP", "ASDFGHJKLÇ", "ZXCVBNM,.-@"];

    public string Result { get; private set; }

    public OnScreenKeyboardDialog(string text, string title)
    {
        InitializeComponent();
        Title = title;
        Result = text;
        InputBox.Text = text;

        for (var i = 0; i < KeyRows.Length; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var key in KeyRows[i])
            {
                row.Children.Add(new Button { Content = key.ToString() });
            }

            // Inserting at i puts the built rows ahead of any children that Rows already holds
            // from the markup.
            Rows.Children.Insert(i, row);
        }
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text;
        // Reads e.Source, which is the clicked button, rather than sender, which is the element
        // the handler is attached to; unlike the numeric keypad, "." is not limited here.
        InputBox.Text = ((Button)e.Source).Content switch
        {
            "⌫" => text[..Math.Max(0, text.Length - 1)],
            "Espaço" => text + " ",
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
