using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elvotra;

/// <summary>
/// View for a ConfigParameter with DoubleOperationType. The TextBox only accepts text that can form a double.
/// </summary>
public partial class DoubleParameterView : UserControl
{
    public DoubleParameterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raises LostFocus on the TextBox while focus is about to leave, before it has moved.
    /// </summary>
    private void TextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var tb = (TextBox)sender;
        tb.RaiseEvent(new System.Windows.RoutedEventArgs(LostFocusEvent));
    }

    private void TextBox_KeyUp(object sender, KeyEventArgs e)
    {
        // Return pushes the text to the binding source without leaving the box.
        if (e.Key == Key.Return)
        {
            var tb = (TextBox)sender;
            tb.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
        
    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space is blocked at key level, since a WPF TextBox does not route it through
        // PreviewTextInput.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only the typed fragment is checked, not the text it would produce.
    /// </summary>
    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!IsTextAllowed(e.Text))
        {
            e.Handled = true;
        }
    }
        
    /// <summary>
    /// Non-text data is always rejected. Pasted text must parse as a whole.
    /// </summary>
    private void PastingHandler(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string));
            if (!IsTextAllowed(text))
            { e.CancelCommand(); 
            }
        }
        else
            e.CancelCommand();
    }
        
    /// <summary>
    /// Parsing is fixed to en-US, so "1.5" passes and "1,5" fails whatever the user's culture.
    /// </summary>
    private static bool IsTextAllowed(string text)
    {
        //In addition to all doubles, we also need to allow . and - characters separately, as they are not complete doubles
        if (text == "-" || text == ".")
        {
            return true;
        }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("en-US"), out _);
    }
}
