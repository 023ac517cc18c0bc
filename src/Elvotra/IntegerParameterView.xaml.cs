/*
 * Code-behind for a text box view that accepts only unsigned whole-number input and pushes its
 * text to the bound source when Return is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Elvotra
{
	public partial class IntegerParameterView : UserControl
	{
		public IntegerParameterView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Raises LostFocus as soon as keyboard focus is about to leave, so LostFocus handlers run
		/// at that earlier point.
		/// </summary>
		private void Main_UI_TextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
		{
			(sender as TextBox).RaiseEvent(new RoutedEventArgs(LostFocusEvent));
		}
		private void TextBox_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				TextBox tBox = (TextBox)sender;

				BindingExpression binding = BindingOperations.GetBindingExpression(tBox, TextBox.TextProperty);
				binding.UpdateSource();
			}
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				e.Handled = true;
			}
		}

		private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (!IsTextAllowed(e.Text))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Pastes that hold no string data are cancelled outright.
		/// </summary>
		private void PastingHandler(object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetDataPresent(typeof(String)))
			{
				String text = (String)e.DataObject.GetData(typeof(String));
				if (!IsTextAllowed(text))
				{
					e.CancelCommand();
				}
			}
			else
			{
				e.CancelCommand();
			}
		}

		/// <summary>
		/// Checks only the incoming fragment, not the resulting text: typing "1" then "2" passes
		/// each time, while "-" or an empty string fails.
		/// </summary>
		static bool IsTextAllowed(string text)
		{
			uint i;
			return uint.TryParse(text, out i);
		}
	}
}
