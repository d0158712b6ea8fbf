// Stand-in for the maker's ErrorManager library: hands every error on to the installed handler.
using System;

namespace ErrorManager {
	public enum ErrorLevel {
		NotSpecified,
		Warning,
		Critical
	}

	public interface IErrorHandler {
		void Handle(Exception exception, ErrorLevel errorLevel);
		void Handle(String exception, ErrorLevel errorLevel);
	}

	public static class ErrorHandler {
		private static IErrorHandler _handler;

		public static void SetErrorHandler(IErrorHandler handler) {
			_handler = handler;
		}

		public static void HandleException(Exception exception, ErrorLevel errorLevel = ErrorLevel.Warning) {
			if (_handler != null) _handler.Handle(exception, errorLevel);
		}

		public static void HandleException(String exception, ErrorLevel errorLevel = ErrorLevel.Warning) {
			if (_handler != null) _handler.Handle(exception, errorLevel);
		}
	}
}
