// Stand-in for the WpfControls AutoCompleteTextBox (not served here): a text box that asks its
// Provider for suggestions as the text changes and lets one be picked as SelectedItem.
using System.Collections;
using System.Windows.Controls;

namespace WpfControls.Editors
{
	public interface ISuggestionProvider
	{
		IEnumerable GetSuggestions(string filter);
	}

	public class AutoCompleteTextBox : ComboBox
	{
		public AutoCompleteTextBox() {
			IsEditable = true;
			IsTextSearchEnabled = false;
			AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => {
				if (Provider != null && SelectedItem == null)
					ItemsSource = Provider.GetSuggestions(Text);
			}));
		}

		public ISuggestionProvider Provider { get; set; }
	}
}
