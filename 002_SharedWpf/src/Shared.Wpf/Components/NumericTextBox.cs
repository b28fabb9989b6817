using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Shared.Wpf.Components;

/// <summary>
/// A text box that accepts only digits, an optional leading minus and at most one decimal point;
/// commas become points, both when typed and when pasted.
/// </summary>
public class NumericTextBox : TextBox
{
    public static readonly DependencyProperty AllowNegativeProperty =
        DependencyProperty.Register(
            nameof(AllowNegative),
            typeof(bool),
            typeof(NumericTextBox),
            new PropertyMetadata(false)
        );

    public static readonly DependencyProperty AllowDecimalProperty =
        DependencyProperty.Register(
            nameof(AllowDecimal),
            typeof(bool),
            typeof(NumericTextBox),
            new PropertyMetadata(false)
        );

    private UpdateSourceTrigger? _updateSourceTrigger;

    /// <summary>
    /// Gets or sets if we allow the user to type a negative number.
    /// </summary>
    public bool AllowNegative
    {
        get => (bool)GetValue(AllowNegativeProperty);
        set => SetValue(AllowNegativeProperty, value);
    }

    /// <summary>
    /// Gets or sets if we allow the user to type a decimal number.
    /// </summary>
    public bool AllowDecimal
    {
        get => (bool)GetValue(AllowDecimalProperty);
        set => SetValue(AllowDecimalProperty, value);
    }

    static NumericTextBox()
    {
        // The default style is looked up under this type in the assembly's generic theme.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(NumericTextBox),
            new FrameworkPropertyMetadata(typeof(NumericTextBox))
        );
    }

    /// <summary>
    /// Pasted text goes through the same numeric filter as typed text.
    /// </summary>
    public NumericTextBox() =>
        DataObject.AddPastingHandler(this, OnPasting);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        var textBoxTextBinding = BindingOperations.GetBinding(this, TextProperty);
        if (textBoxTextBinding == null) return;

        // The original trigger is kept because the clone below always uses Explicit; the text and
        // focus handlers read it to decide when to push values.
        _updateSourceTrigger = textBoxTextBinding.UpdateSourceTrigger;

        // The binding is replaced by an Explicit copy, so only this class writes to the source,
        // and never with partial text such as '-' or '1.'.
        if (textBoxTextBinding.UpdateSourceTrigger != UpdateSourceTrigger.Explicit)
            SetBinding(TextProperty, CloneBinding(textBoxTextBinding));
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);

        // We prefer to do this ourselves rather than letting the textbox do it automatically.
        e.Handled = true;

        var potentialText = GetProposedText(e.Text);
        // Input that would not leave a partial number is dropped, and the text stays as it was.
        if (!IsPartialNumber(potentialText)) return;

        var currentIndex = SelectionStart;
        Text = potentialText;

        // Set caret index so the user can continue typing where expected.
        SelectionStart = currentIndex + e.Text.Length;
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Non-text pastes, such as images or files, are refused outright.
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var pastingText = (string)e.DataObject.GetData(DataFormats.UnicodeText) ?? string.Empty;
        // Example: with both options on, '-1,234.5x' filters to '-1.2345'; with both off it gives
        // '12345'.
        var filteredText = FilterToNumeric(pastingText);

        var potentialText = GetProposedText(filteredText);

        // The filtered text must still fit where it lands; pasting '-3' at the end of '12' gives
        // '12-3', which is refused.
        if (!IsPartialNumber(potentialText))
        {
            e.CancelCommand();
            return;
        }

        // The paste goes ahead with the filtered text, not with the clipboard's.
        e.DataObject = new DataObject(DataFormats.UnicodeText, filteredText);
        e.FormatToApply = DataFormats.UnicodeText;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);

        // Only a PropertyChanged binding is pushed while typing; the others wait until focus is
        // lost.
        if (_updateSourceTrigger is not UpdateSourceTrigger.PropertyChanged) return;
        var be = GetBindingExpression(TextProperty);
        if (be == null) return;

        // note: the below check will also help prevent errors when the input is 'empty'
        if (!IsParsableNumber(Text)) return;

        be.UpdateSource();
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);

        // because the check is done `OnLostFocus`, where no partial inputs are allowed,
        // this should generally make sure that the textbox is set to a number strictly
        // corresponding to the bound property, and does not allow the textbox to remain
        // in a state where the two properties of the textbox and the bound property
        // do not correspond.

        if (_updateSourceTrigger is null) return;

        var be = GetBindingExpression(TextProperty);
        if (be == null) return;

        // Example: '12.' bound to decimal becomes '12'; a lone '-' or empty text becomes '0'.
        Text = NormalizeForBoundType(be);

        be.UpdateSource();
    }

    /// <summary>
    /// For use in `OnLostFocus`, when the textbox's text is
    /// to be forced parsable to the bound type.
    /// </summary>
    private string NormalizeForBoundType(BindingExpression be)
    {
        // trim special chars at the end to ensure they do not cause a fail in parsing
        var current = Text.TrimEnd('.', '-');

        if (string.IsNullOrWhiteSpace(Text)) return "0";

        // When the type cannot be resolved or is not one of the types below, the text becomes '0'.
        var t = GetBoundPropertyType(be);

        if (t is not null)
        {
            // Nullable types parse as their underlying type; empty text still becomes '0', not
            // null.
            t = Nullable.GetUnderlyingType(t) ?? t;

            // Parsing and formatting use the invariant culture to match the '.' the box always
            // holds.
            if (t == typeof(int) && int.TryParse(current, CultureInfo.InvariantCulture, out var i))
                return i.ToString(CultureInfo.InvariantCulture);

            if (t == typeof(double) && double.TryParse(current, CultureInfo.InvariantCulture, out var d))
                return d.ToString(CultureInfo.InvariantCulture);

            if (t == typeof(decimal) && decimal.TryParse(current, CultureInfo.InvariantCulture, out var m))
                return m.ToString(CultureInfo.InvariantCulture);

            if (t == typeof(long) && long.TryParse(current, CultureInfo.InvariantCulture, out var l))
                return l.ToString(CultureInfo.InvariantCulture);

            if (t == typeof(float) && float.TryParse(current, CultureInfo.InvariantCulture, out var f))
                return f.ToString(CultureInfo.InvariantCulture);

            if (t == typeof(short) && short.TryParse(current, CultureInfo.InvariantCulture, out var s))
                return s.ToString(CultureInfo.InvariantCulture);
        }

        return "0";
    }

    /// <summary>
    /// Returns what the text box's `Text` property would show
    /// if the proposed mutation was applied.
    /// </summary>
    /// <param name="insertion">
    /// data that potentially is going to be affecting the text in the box
    /// </param>
    private string GetProposedText(string insertion)
    {
        // Commas become points so either decimal key types '.'; example: ',' typed after '3' gives
        // '3.'.
        insertion = insertion.Replace(',', '.');
        var currentIndex = SelectionStart;
        // The selection is replaced by the insertion; with no selection this is a plain insert at
        // the caret.
        var removeLength = SelectionLength;

        // Remove the current selection leaving the caret to reflect the deletion.
        return (Text ?? string.Empty)
            .Remove(currentIndex, removeLength)
            .Insert(currentIndex, insertion);
    }

    private string FilterToNumeric(string s)
    {
        var builder = new StringBuilder();
        bool encounteredDecimalSeparator = false;
        bool hasNegative = false;

        for (int i = 0; i < s.Length; ++i)
        {
            char c = s[i];

            // A minus is kept only as the first character and only when negatives are allowed.
            if (!hasNegative && AllowNegative && builder.Length == 0 && c == '-')
            {
                builder.Append('-');
                hasNegative = true;
                continue;
            }
            // Only the first separator is kept, as '.'; any later ones are dropped.
            if (!encounteredDecimalSeparator && AllowDecimal && (c == '.' || c == ','))
            {
                builder.Append('.');
                encounteredDecimalSeparator = true;
                continue;
            }
            if (char.IsDigit(c)) builder.Append(c);
        }

        return builder.ToString();
    }

    private bool IsParsableNumber(string s)
    {
        if (!IsPartialNumber(s)) return false;

        // An empty string should not be considered 'parsable'
        if (string.IsNullOrEmpty(s)) return false;

        // As seen in the checks in `IsPartialNumber`, the only chars that are `partial` but not
        // parsable is '.', '-', '-.'; checking whether only the last char is a digit is enough to
        // rule out more complex cases, such as '--.'.
        if (!char.IsDigit(s[^1])) return false;

        return true;
    }

    private bool IsPartialNumber(string s)
    {
        // Empty string is accepted as a state the textbox might be in during modification.
        if (string.IsNullOrEmpty(s)) return true;

        int start = 0;

        // A minus counts only as the first character; anywhere else it fails the digit check.
        if (AllowNegative && s.StartsWith("-"))
        {
            start = 1;
        }

        bool hadDecimal = false;

        while (start < s.Length)
        {
            var c = s[start];

            // At most one point is allowed, so '1.2.' is rejected, while '-.' is accepted as
            // partial.
            if (!hadDecimal && AllowDecimal && c == '.')
            {
                hadDecimal = true;
                start++;
                continue;
            }

            if (!char.IsDigit(c)) return false;
            start++;
        }

        return true;
    }

    /// <summary>
    /// Copies what the binding exposes, except the trigger, which becomes Explicit.
    /// </summary>
    private Binding CloneBinding(Binding binding)
    {
        var result = new Binding
        {
            Mode = binding.Mode,
            NotifyOnSourceUpdated = binding.NotifyOnSourceUpdated,
            NotifyOnTargetUpdated = binding.NotifyOnTargetUpdated,
            NotifyOnValidationError = binding.NotifyOnValidationError,
            Path = binding.Path,
            // Set it manually so our code can make sure it updates properly in this case.
            UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
            UpdateSourceExceptionFilter = binding.UpdateSourceExceptionFilter,
            IsAsync = binding.IsAsync,
            ValidatesOnDataErrors = binding.ValidatesOnDataErrors,
            ValidatesOnExceptions = binding.ValidatesOnExceptions,
            ValidatesOnNotifyDataErrors = binding.ValidatesOnNotifyDataErrors,
            Converter = binding.Converter,
            ConverterCulture = binding.ConverterCulture,
            BindsDirectlyToSource = binding.BindsDirectlyToSource,
            AsyncState = binding.AsyncState,
            ConverterParameter = binding.ConverterParameter,
            XPath = binding.XPath,
            Delay = binding.Delay,
            StringFormat = binding.StringFormat,
            FallbackValue = binding.FallbackValue,
            TargetNullValue = binding.TargetNullValue
        };

        // A Binding accepts only one of Source, RelativeSource and ElementName, so each is copied
        // only when it is set.
        if (binding.RelativeSource != null)
            result.RelativeSource = binding.RelativeSource;

        if (!string.IsNullOrEmpty(binding.ElementName))
            result.ElementName = binding.ElementName;

        if (binding.Source != null)
            result.Source = binding.Source;

        // The same rule instances are shared with the original binding.
        foreach (var rule in binding.ValidationRules)
            result.ValidationRules.Add(rule);

        return result;
    }

    /// <summary>
    /// Looks up the resolved property on the resolved source, public or not; any missing segment
    /// gives null, and the caller then falls back to '0'.
    /// </summary>
    private static Type? GetBoundPropertyType(BindingExpression be)
    {
        var source = be.ResolvedSource;
        var path = be.ResolvedSourcePropertyName;

        if (source == null || string.IsNullOrEmpty(path))
            return null;

        var t = source.GetType();

        foreach (var seg in path.Split('.'))
        {
            var p = t.GetProperty(seg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (p == null)
                return null;

            t = p.PropertyType;
        }

        return t;
    }
}
