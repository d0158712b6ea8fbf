/*
 * Shows error messages to the user, in a way that depends on how far the WPF application has
 * started. The overloads taking an Exception pass on only its Message to the matching string
 * overload. The string overloads ask the UI dispatcher whether the main window exists and is
 * loaded. If it is not, they fall back to a plain MessageBox; if it is, they open an ErrorDialog
 * owned by the main window. A header chosen by error level is put before every message.
 */
using System;
using System.IO;
using System.Windows;
using TokeiLibrary.WPF;
using ErrorManager;

namespace TKHashTool.ApplicationConfiguration {
	public class HashToolErrorHandler : IErrorHandler {
		public void Handle(Exception exception, ErrorLevel errorLevel) {
			Handle(exception.Message, errorLevel);
		}

		/// <summary>
		/// The check runs through Dispatcher.Invoke, so this can be called from worker threads as
		/// well as the UI thread.
		/// </summary>
		public void Handle(String exception, ErrorLevel errorLevel) {
			if (Application.Current == null) {
				return;
			}

			// Before the main window is loaded there is no owner for a dialog, so a bare
			// MessageBox is shown instead.
			if (!Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)) {
				_showBasicError(_getHeader(errorLevel) + exception, "Information");
				return;
			}

			Application.Current.Dispatcher.Invoke(() => WindowProvider.ShowWindow(new ErrorDialog("Information", _getHeader(errorLevel) + exception, errorLevel), Application.Current.MainWindow));
		}

		public void Handle(object caller, Exception exception, ErrorLevel errorLevel) {
			Handle(caller, exception.Message, errorLevel);
		}

		public void Handle(object caller, String exception, ErrorLevel errorLevel) {
			// As in the overload without caller, errors raised while no WPF application exists are
			// dropped.
			if (Application.Current == null) {
				return;
			}

			if (!Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)) {
				// The caption uses the text after the last dot of the caller's full type name,
				// e.g. "TKHashTool.Core.Foo" gives ".Foo" from GetExtension and "Foo" after
				// Remove.
				_showBasicError(_getHeader(errorLevel) + exception, "Service report - " + Path.GetExtension(caller.GetType().ToString()).Remove(0, 1));
				return;
			}

			Application.Current.Dispatcher.Invoke(() => WindowProvider.ShowWindow(
				new ErrorDialog("Service report - " + Path.GetExtension(caller.GetType().ToString()).Remove(0, 1),
				_getHeader(errorLevel) + exception,
				errorLevel), Application.Current.MainWindow));
		}

		/// <summary>
		/// Returns true only when the user picks Yes; any other result counts as no.
		/// </summary>
		public Boolean YesNoRequest(String message, String caption) {
			return WindowProvider.ShowDialog(message, caption, MessageBoxButton.YesNo, "Yes", "No", "Cancel") == MessageBoxResult.Yes;
		}

		private static void _showBasicError(String message, String caption) {
			MessageBox.Show("An error has been encountered before the application could load properly.\n" + message, caption);
		}

		/// <summary>
		/// Warning and Critical messages get a header followed by a blank line. Every other level
		/// gets an empty header, so for ErrorLevel.NotSpecified the message is shown unchanged.
		/// </summary>
		private static String _getHeader(ErrorLevel level) {
			String message = "";

			switch (level) {
				case ErrorLevel.Warning:
					message = "An unhandled exception has been thrown :\n\n";
					break;
				case ErrorLevel.Critical:
					message = "A critical error has been encountered.\n\n";
					break;
			}
			return message;
		}
	}
}
