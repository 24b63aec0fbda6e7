using System.Collections;
using System.Threading;

namespace ThreadedJob {
	/// <summary>
	/// Runs ThreadFunction on a worker thread. WaitFor is a coroutine that ends once it has
	/// returned, so the result can be used on the main thread.
	/// </summary>
	public class ThreadedJob {
		private volatile bool done = false;

		public virtual void Start() {
			Thread thread = new Thread(Run);
			thread.Start();
		}

		protected virtual void ThreadFunction() {
		}

		public virtual IEnumerator WaitFor() {
			while (!done) {
				yield return null;
			}
		}

		private void Run() {
			try {
				ThreadFunction();
			} finally {
				done = true;
			}
		}
	}
}
