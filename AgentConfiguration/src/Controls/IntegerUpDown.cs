/*
 * Extends the Xceed integer spinner so that typed text is handed to OnTextChanged on each
 * keystroke once it parses to an integer within Minimum and Maximum.
 */
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Primitives;
using Xceed.Wpf.Toolkit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Controls
{
	class IntegerUpDown : Xceed.Wpf.Toolkit.IntegerUpDown
	{
		public IntegerUpDown()
		{
			// The inner TextBox is looked up on Loaded, not in the constructor; if it is null, no
			// handler is attached.
			this.Loaded += (d, e) =>
			{
				if (this.TextBox != null)
				{
					this.TextBox.TextChanged += TextBox_TextChanged;
				}
			};
		}
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = e.OriginalSource as TextBox;
			if (tb == null) return;
			int number;
			bool parsedSuccess = int.TryParse(tb.Text, out number);
			// With Minimum 1 and Maximum 10, "7" is passed on, while "12" and "-" are ignored.
			if (parsedSuccess && number >= this.Minimum && number <= this.Maximum)
			{
				this.OnTextChanged(tb.Text, tb.Text);
			}
		}
	}
}
