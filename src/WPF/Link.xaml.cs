/*
 * Shows a hyperlink-style label: ContentLink holds what the inner _link control displays, and a
 * plain string is wrapped in a TextBlock so it can be underlined. Content set before loading is
 * applied by the Loaded handler, and content set afterwards goes straight to _link. Hovering shows
 * a hand cursor and underlines text; leaving restores both.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TKHashTool.WPF
{
    public partial class Link
    {
        private object _contentLink;

        public Link()
        {
            InitializeComponent();
            Loaded += (sender, args) =>
            {
                // The setter skips _link until the control is loaded, so earlier content is
                // applied here.
                if (ContentLink != null)
                    _link.Content = ContentLink;
            };
        }

        public object ContentLink
        {
            get { return _contentLink; }
            set
            {
                if (value is string)
                {
                    var textBlock = new TextBlock {Text = value.ToString()};
                    value = textBlock;
                }

                _contentLink = value;
                if (IsLoaded)
                    _link.Content = value;
            }
        }

        private void _link_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Cursor = Cursors.Hand;
                // Only TextBlock content gets the underline; any other content just changes the
                // cursor.
                var tex = ContentLink as TextBlock;
                if (tex != null)
                    tex.TextDecorations = TextDecorations.Underline;
            }
            catch
            {
                
            }
        }

        private void _link_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Cursor = Cursors.Arrow;
                var tex = ContentLink as TextBlock;
                if (tex != null)
                    tex.TextDecorations = null;
            }
            catch
            {
                
            }
        }
    }
}
