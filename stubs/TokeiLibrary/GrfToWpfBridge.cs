// Stand-in for the maker's GrfToWpfBridge: runs a GrfThread and shows its progress in a TkProgressBar.
using System;
using ErrorManager;
using GRF.Threading;
using TokeiLibrary.WPF.Styles;

namespace GrfToWpfBridge.Application {
	public class AsyncOperation {
		private readonly TkProgressBar _progressBar;

		public AsyncOperation(TkProgressBar progressBar) {
			_progressBar = progressBar;
		}

		public Boolean IsRunning { get; private set; }

		/// <summary>Runs the thread; finished gets its state once it has ended, on the worker thread.</summary>
		public void SetAndRunOperation(GrfThread thread, Action<Object> finished) {
			Action<Object> update = state => {
				if (thread.Progress.Progress >= 0)
					_progressBar.Progress = thread.Progress.Progress;
			};

			IsRunning = true;
			_progressBar.Operation = thread.Progress;
			thread.ProgressUpdate += update;
			thread.Start(() => {
				thread.ProgressUpdate -= update;

				try {
					if (thread.Error != null)
						ErrorHandler.HandleException(thread.Error);
					else
						finished(thread.State);
				}
				catch (Exception err) {
					ErrorHandler.HandleException(err);
				}
				finally {
					_progressBar.Operation = null;
					_progressBar.SetSpecialState(TkProgressBar.ProgressStatus.Finished);
					IsRunning = false;
				}
			});
		}
	}
}
