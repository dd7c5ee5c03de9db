using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinLibrarian
{
    /// <summary>
    /// Represents an item in a IconTreeView.
    /// </summary>
    public class IconTreeViewItem : TreeViewItem
    {
        /// <summary>
        /// Start is raised by a slow second click, End by Return or loss of focus. Abort is never
        /// raised by this class.
        /// </summary>
        public enum TreeEditArg { Start, Abort, End }
        public delegate void TreeEditEventDelegate(object source, TreeEditArg arg);
        public event TreeEditEventDelegate TreeEditEvent;

        // FIELDS
        //------------------------------------------------------------
        private ImageSource _icon_source;	// native asset icon source
        private Grid _grid;					// tree text grid		
        private TextBlock _text_block;
        private TextBox _text_box;
        private Image _icon;				// asset type (banks/device)
        private bool _edit_in_progress;		// tree text editing 

        /// <summary>
        /// MinValue makes the first click's interval far too long, so it never counts as a second
        /// click.
        /// </summary>
        private DateTime _previous_click_time = DateTime.MinValue;

        // CONSTRUCTOR
        //------------------------------------------------------------
        public IconTreeViewItem()
        {
            // Make the Header a panel with an Image and the text of the Header object.
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            this.Header = sp;

            // Default icon
            _icon = new Image();
            _icon.VerticalAlignment = VerticalAlignment.Center;
            _icon.Margin = new Thickness(2);
            // _icon_source is still null here. The Icon setter supplies the image later.
            _icon.Source = _icon_source;
            _icon.Width = 16;
            _icon.Height = 16;
            _icon.Stretch = Stretch.Fill;
            sp.Children.Add(_icon);

            // Grid to render selection or edit of tree text
            _grid = new Grid();

            // Text block and text box renderings for tree text item
            // Text block - display item text 
            _text_block = new TextBlock();
            _text_block.VerticalAlignment = VerticalAlignment.Center;
            _text_block.Visibility = Visibility.Visible;
            _text_block.PreviewMouseDown += TreeNamePreviewMouseDown;
            _grid.Children.Add(_text_block);

            // Text box - appears when item is selected - user can edit name
            _text_box = new TextBox();
            // The box shares one Grid cell with the text block, and visibility decides which
            // shows. Hidden keeps the box's size in layout.
            _text_box.Visibility = Visibility.Hidden;
            _text_box.PreviewKeyDown += TreeTextPreviewKeyDown;
            _text_box.PreviewMouseDown += EditNamePreviewMouseDown;
            _text_box.LostFocus += TreeTextLostFocus;
            _grid.Children.Add(_text_box);

            sp.Children.Add(_grid);
        }

        // PUBLIC INTERFACE
        //------------------------------------------------------------
        // StartEdit 

        public void StartEdit()
        {
            // The flag is set first so that clicks during the edit take the edit path.
            _edit_in_progress = true;
            _text_block.Visibility = Visibility.Hidden;
            _text_box.Text = HeaderText;
            _text_box.Visibility = Visibility.Visible;
            _text_box.IsEnabled = true;
            // The whole name is selected so typing replaces it.
            _text_box.Select(0, _text_box.Text.Length);
            _text_box.Focus();
        }

        /// <summary>
        /// EditText is not copied into HeaderText. The TreeEditEvent listener must read EditText
        /// and apply the name itself.
        /// </summary>
        public void EndEdit()
        {
            _text_box.Visibility = Visibility.Hidden;
            _text_block.Visibility = Visibility.Visible;
            _edit_in_progress = false;
        }

        // MANDATORY - thread synchronised display of changes to tree
        public void SetHeaderText(string text)
        {
            // Invoke is synchronous, so from any thread the header shows the new text once this
            // returns.
            if (!App.OnGUIThread())
            {
                Action action = () => { SetHeaderText(text); };
                Application.Current.Dispatcher.Invoke(action, new object[] { });
            }
            else
            {
                HeaderText = text;
            }
        }

        //------------------------------------------------------------

        public ImageSource Icon
        {
            get { return _icon_source; }
            set
            {
                // A null icon shrinks the image and its margin to zero. A later non-null icon
                // restores the 16x16 size and the margin.
                if (value == null)
                {
                    _icon.Width = _icon.Height = 0;
                    _icon.Margin = new Thickness(0.0);
                }
                else
                {
                    _icon.Width = _icon.Height = 16;
                    _icon.Margin = new Thickness(2);
                }
                _icon_source = value;
                _icon.Source = _icon_source;
            }
        }

        public string HeaderText
        {
            get { return _text_block.Text; }
            set { _text_block.Text = value; }
        }

        public string EditText
        {
            get { return _text_box.Text; }
            set { _text_box.Text = value; }
        }

        //------------------------------------------------------------
        // Override unselected
        protected override void OnUnselected(RoutedEventArgs args)
        {
            base.OnUnselected(args);
        }

        //------------------------------------------------------------
        // Override selected
        protected override void OnSelected(RoutedEventArgs args)
        {
            base.OnSelected(args);
        }

        //------------------------------------------------------------
        // tree cell mouse down handling
        private void TreeNamePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DateTime newTime = DateTime.Now; // get time of click

            // During an edit, clicks only update the timestamp, so they cannot start another edit.
            if (_edit_in_progress)
            {
                // For in in-place edit already under way
                base.OnPreviewMouseDown(e);
                _previous_click_time = newTime;
                return;
            }

            // two clicks to rename tree item 
            TimeSpan ts = new TimeSpan(newTime.Ticks - _previous_click_time.Ticks);
            _previous_click_time = newTime;
            double msecs = ts.TotalMilliseconds;
            if (msecs > 500 && msecs < 1500) // between half and 1.5 seconds after last click?
            {
                if (TreeEditEvent != null)
                {
                    TreeEditEvent(this, TreeEditArg.Start);
                    // The click is marked handled only when a listener is attached to start the
                    // edit.
                    e.Handled = true;
                }
            }
        }

        //------------------------------------------------------------
        private void EditNamePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Forwards the edit box's mouse-down to the item's own handling.
            base.OnPreviewMouseDown(e); // ensure tree node is selected
        }

        //------------------------------------------------------------
        // tree edit key presses
        private void TreeTextPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return ends the edit here. Other keys pass through to the text box.
            if (e.Key == Key.Return && TreeEditEvent != null)
            {
                TreeEditEvent(this, TreeEditArg.End);
            }
        }

        //------------------------------------------------------------
        private void TreeTextLostFocus(object sender, RoutedEventArgs e)
        {
            if (TreeEditEvent != null)
            {
                TreeEditEvent(this, TreeEditArg.End);
            }
        }
    }
}
