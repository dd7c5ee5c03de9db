/*
 * A tree view node whose header shows an optional 16-pixel icon followed by a name that can switch
 * to an inline text box for renaming. The node never renames itself. A slow second click on the
 * name, Enter in the box, or the box losing focus raises TreeEditEvent with Start or End. The
 * subscriber calls StartEdit, reads EditText and calls EndEdit. SetHeaderText lets other threads
 * change the name by passing the call to the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;



namespace WinLibrarian
{
	public class IconTreeViewItem : TreeViewItem
	{
		ImageSource _icon_source;
		/// <summary>
		/// The text block and text box share one grid cell and are swapped by visibility; Hidden
		/// keeps each one's layout space, so the cell fits whichever is wider.
		/// </summary>
		Grid _grid;
		TextBlock _text_block;
		TextBox _text_box;
		Image _icon;

		private bool _edit_in_progress = false;

		public delegate void TreeEditEventDelegate(object source, TreeEditArg arg);

		/// <summary>
		/// Handler for handling higher level events that levels up above the node object
		/// </summary>
		public event TreeEditEventDelegate TreeEditEvent;

		// time stamp for applying double click events on text
		private DateTime _previous_click_time = DateTime.MinValue;

		public IconTreeViewItem()
		{
			StackPanel panel = new StackPanel();
			panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
			Header = panel;

			_icon = new Image();
			_icon.VerticalAlignment = VerticalAlignment.Center;
			_icon.Margin = new Thickness(2.0);
			_icon.Source = _icon_source;
			_icon.Width = 16;
			_icon.Height = 16;
			_icon.Stretch = Stretch.Fill;
			panel.Children.Add(_icon);

			_grid = new Grid();

			_text_block = new TextBlock();
			_text_block.VerticalAlignment = VerticalAlignment.Center;
			_text_block.Visibility = Visibility.Visible;
			_text_block.PreviewMouseDown += TreeNamePreviewMouseDown;
			_grid.Children.Add(_text_block);

			_text_box = new TextBox();
			_text_box.Visibility = Visibility.Hidden;
			_text_box.PreviewKeyDown += TreeTextPreviewKeyDown;
			//Prevent this from uploading the edit box to the panel
			_text_box.PreviewMouseDown += EditNamePreviewMouseDown;
			_text_box.LostFocus += TreeTextLostFocus;
			_grid.Children.Add(_text_box);

			//Put this on the end
			panel.Children.Add(_grid);
		}


		/// <summary>
		/// Copies the current name into the box and selects all of it, so typing replaces the whole
		/// name.
		/// </summary>
		public void StartEdit()
		{
			_edit_in_progress = true;
			_text_block.Visibility = Visibility.Hidden;
			_text_box.Text = HeaderText;
			_text_box.Visibility = Visibility.Visible;
			_text_box.IsEnabled = true;
			_text_box.Select(0, _text_box.Text.Length);
			_text_box.Focus();
		}
		/// <summary>
		/// Only swaps visibility back; the typed text stays in EditText and is not copied to
		/// HeaderText, so the caller must apply it.
		/// </summary>
		public void EndEdit()
		{
			_text_box.Visibility = Visibility.Hidden;
			_text_block.Visibility = Visibility.Visible;
			_edit_in_progress = false;
		}


		//Very basic indirect inter-thread gui access
		public void SetHeaderText(string text)
		{
			// Off the GUI thread the same call is made synchronously through the dispatcher, so it
			// returns only after the header has changed.
			if (!App.OnGUIThread())
			{
				Action dele = () => SetHeaderText(text);
				Application.Current.Dispatcher.Invoke(dele);
			}
			else
			{
				HeaderText = text;
			}
		}


		public ImageSource Icon
		{
			get { return _icon_source; }
			set
			{
				// A null icon shrinks the image to 0x0 with no margin so the name sits at the left
				// edge; any other value restores the 16x16 size.
				if (value == null)
				{
					_icon.Width = _icon.Height = 0;
					_icon.Margin = new Thickness(0.0);
				}
				else
				{
					_icon.Width = _icon.Height = 16;
					_icon.Margin = new Thickness(2.0);
				}
				_icon_source = value;
				_icon.Source = _icon_source;
			}
		}
		public string HeaderText
		{
			get
			{
				return _text_block.Text;
			}
			set
			{
				_text_block.Text = value;
			}
		}
		public string EditText
		{
			get
			{
				return _text_box.Text;
			}
			set
			{
				_text_box.Text = value;
			}
		}
		protected override void OnUnselected(RoutedEventArgs args)
		{
			base.OnUnselected(args);
		}
		protected override void OnSelected(RoutedEventArgs args)
		{
			base.OnSelected(args);
		}

		// Primitive double click implementation
		private void TreeNamePreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			DateTime click_time = DateTime.Now;
			// While editing, the click goes to this item's own preview handler, and its time is
			// still recorded, so the next delta is measured from it.
			if (_edit_in_progress)
			{
				//edit is in progress so just pass it down and bail
				OnPreviewMouseDown(e);
				_previous_click_time = click_time;
				return;
			}

			// Example: clicks 800 ms apart give 800, inside 500..1500, so Start is raised. Clicks
			// 200 ms apart are ignored, as is a first click, whose previous time is
			// DateTime.MinValue.
			TimeSpan delta_time = new TimeSpan(click_time.Ticks - _previous_click_time.Ticks);
			_previous_click_time = click_time;
			double delta_millis = delta_time.TotalMilliseconds;
			if (delta_millis > 500 && delta_millis < 1500)
			{
				// The click is marked handled only when a subscriber exists; otherwise it keeps
				// routing as usual.
				if (TreeEditEvent != null)
				{
					TreeEditEvent(this, TreeEditArg.Start);
					e.Handled = true;
				}
			}
		}


		/// <summary>
		/// Deliberately drops the event in edit mode to prevent the pass through to levels above
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EditNamePreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			OnPreviewMouseDown(e);
		}

		private void TreeTextPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only Return raises End; Abort is never raised here.
			if (e.Key == Key.Return && TreeEditEvent != null)
			{
				TreeEditEvent(this, TreeEditArg.End);
			}
		}
		private void TreeTextLostFocus(object sender, RoutedEventArgs e)
		{
			if (TreeEditEvent != null)
			{
				TreeEditEvent(this, TreeEditArg.End);
			}
		}



		public enum TreeEditArg { Start, Abort, End }
	}
}
