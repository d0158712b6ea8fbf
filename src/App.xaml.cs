using System;
using System.Windows;
using System.Windows.Threading;
using ErrorManager;
using TKHashTool.ApplicationConfiguration;

namespace TKHashTool {
	/// <summary>
	/// The start: installs the error handler, then opens the tool's window.
	/// </summary>
	public partial class App : Application {
		private void _application_Startup(object sender, StartupEventArgs e) {
			ErrorHandler.SetErrorHandler(new HashToolErrorHandler());

			try {
				new HashToolWindow().Show();
			}
			catch (Exception err) {
				// A window that cannot be built (a damaged settings block) ends the program.
				ErrorHandler.HandleException(err, ErrorLevel.Critical);
				Shutdown();
			}
		}

		private void _application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
			ErrorHandler.HandleException(e.Exception, ErrorLevel.Critical);
			e.Handled = true;
		}
	}
}
