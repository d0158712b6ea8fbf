// Stand-in for the maker's TokeiLibrary WPF windows and controls, built in code.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ErrorManager;
using GRF.Threading;
using Microsoft.Win32;

namespace TokeiLibrary.WPF.Styles {
	public class TkWindow : Window {
		public TkWindow() {
			KeyDown += (s, e) => GRFEditorWindowKeyDown(s, e);
		}

		public TkWindow(String title, String iconName, SizeToContent sizeToContent, ResizeMode resizeMode) : this() {
			Title = title;
			SizeToContent = sizeToContent;
			ResizeMode = resizeMode;
			Icon = BitmapFrame.Create(new MemoryStream(ApplicationManager.GetResource(iconName)));
		}

		protected virtual void GRFEditorWindowKeyDown(Object sender, KeyEventArgs e) {
		}
	}

	/// <summary>A progress bar with a text and a cancel button; its setters may be called from any thread.</summary>
	public class TkProgressBar : UserControl {
		public enum ProgressStatus {
			Finished
		}

		private readonly ProgressBar _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 20 };
		private readonly TextBlock _text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		private readonly Button _cancel = new Button { Content = "Cancel", Margin = new Thickness(3, 0, 0, 0), Visibility = Visibility.Collapsed };
		private IProgress _operation;

		public TkProgressBar() {
			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Add(_bar);
			grid.Children.Add(_text);
			Grid.SetColumn(_cancel, 1);
			grid.Children.Add(_cancel);
			Content = grid;
			_cancel.Click += (s, e) => {
				if (_operation != null) _operation.CancelOperation();
			};
		}

		/// <summary>The running operation, which the cancel button stops; null when none runs.</summary>
		public IProgress Operation {
			set {
				_operation = value;
				_ui(() => _cancel.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible);
			}
		}

		public Single Progress {
			set {
				_ui(() => {
					_bar.Value = value;
					_text.Text = String.Format("{0:0.0} %", value);
				});
			}
		}

		public String Display {
			set { _ui(() => _text.Text = value); }
		}

		public Boolean IsIndeterminate {
			set { _ui(() => _bar.IsIndeterminate = value); }
		}

		public void SetSpecialState(ProgressStatus status) {
			_ui(() => {
				_bar.IsIndeterminate = false;
				_bar.Value = 100;
				_text.Text = status.ToString();
			});
		}

		private void _ui(Action action) {
			Dispatcher.BeginInvoke(action);
		}
	}

	/// <summary>A path text box with a button that browses for a file.</summary>
	public class PathBrowser : UserControl {
		private readonly TextBox _textBox = new TextBox { Margin = new Thickness(3) };

		public PathBrowser() {
			Button browse = new Button { Content = "...", Width = 25, Margin = new Thickness(3) };
			DockPanel.SetDock(browse, Dock.Right);
			DockPanel panel = new DockPanel();
			panel.Children.Add(browse);
			panel.Children.Add(_textBox);
			Content = panel;

			_textBox.TextChanged += (s, e) => {
				if (TextChanged != null) TextChanged(this, EventArgs.Empty);
			};
			browse.Click += delegate {
				OpenFileDialog dialog = new OpenFileDialog { FileName = Text };
				if (dialog.ShowDialog() == true)
					Text = dialog.FileName;
			};
		}

		public event EventHandler TextChanged;

		public String Text {
			get { return _textBox.Text; }
			set { _textBox.Text = value; }
		}
	}
}

namespace TokeiLibrary.WPF {
	public class TkView : TreeView {
	}

	public static class WindowProvider {
		/// <summary>Shows the window modally over its owner.</summary>
		public static void ShowWindow(Window window, Window owner) {
			window.Owner = owner;
			window.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
			window.ShowDialog();
		}

		/// <summary>Shows the window beside the element that opened it.</summary>
		public static void Show(Window window, FrameworkElement from, Window owner) {
			window.Owner = owner;
			Point position = from.PointToScreen(new Point(0, from.ActualHeight));
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = position.X;
			window.Top = position.Y;
			window.Show();
		}

		/// <summary>A message box; the standard buttons stand for the yes, no and cancel labels.</summary>
		public static MessageBoxResult ShowDialog(String message, String caption, MessageBoxButton buttons, String yes, String no, String cancel) {
			return MessageBox.Show(message, caption, buttons);
		}
	}

	public class ErrorDialog : Window {
		public ErrorDialog(String title, String message, ErrorLevel errorLevel) {
			Title = title;
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			Button ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(5), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
			StackPanel panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 500, Margin = new Thickness(10) });
			panel.Children.Add(ok);
			Content = panel;
			ok.Click += delegate { Close(); };
		}
	}

	public class InputDialog : Window {
		public InputDialog(String message, String title, String text, Boolean hideCancel, Boolean readOnly) {
			Title = title;
			Width = 420;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			Result = MessageBoxResult.Cancel;
			TextBoxInput = new TextBox { Text = text, IsReadOnly = readOnly, Margin = new Thickness(5) };

			Button ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(5), IsDefault = true };
			Button cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(5), IsCancel = true, Visibility = hideCancel ? Visibility.Collapsed : Visibility.Visible };
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			StackPanel panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) });
			panel.Children.Add(TextBoxInput);
			panel.Children.Add(buttons);
			Content = panel;

			ok.Click += delegate {
				Result = MessageBoxResult.OK;
				Close();
			};
		}

		public TextBox TextBoxInput { get; private set; }
		public MessageBoxResult Result { get; private set; }

		public String Input {
			get { return TextBoxInput.Text; }
		}
	}
}
