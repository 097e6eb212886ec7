namespace Adobe.Flash.Container
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;

	/// <summary>
	/// One line of a process's output.
	/// </summary>
	public class DataReceivedEventArgs : EventArgs
	{
		public string Text;

		public DataReceivedEventArgs(string text)
		{
			Text = text;
		}
	}

	/// <summary>
	/// Runs a program with no window and raises an event for each line it writes. The events are
	/// raised on the reading threads, not on the owner's thread, because the owner's thread may
	/// be the one waiting in WaitUntilDone.
	/// </summary>
	public class ProcessCaller
	{
		public string FileName;
		public string Arguments;
		public event DataReceivedHandler StdOutReceived;
		public event DataReceivedHandler StdErrReceived;
		public event EventHandler Completed;
		public event EventHandler Cancelled;

		private Process m_Process;
		private bool m_Cancelled = false;
		private ManualResetEvent m_Done = new ManualResetEvent(false);

		/// <summary>
		/// owner is the form the run belongs to; see the class summary for why events do not go
		/// through it.
		/// </summary>
		public ProcessCaller(ISynchronizeInvoke owner)
		{
		}

		public void Start()
		{
			ProcessStartInfo info = new ProcessStartInfo(FileName, Arguments);
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			try {
				m_Process = Process.Start(info);
			}
			catch (Exception e) {
				// A program that can't be started is reported as its one error line.
				Raise(StdErrReceived, FileName + ": " + e.Message);
				m_Done.Set();
				return;
			}
			Thread thread = new Thread(new ThreadStart(this.Run));
			thread.IsBackground = true;
			thread.Start();
		}

		private void Run()
		{
			Thread errors = new Thread(delegate() { ReadLines(m_Process.StandardError, StdErrReceived); });
			errors.IsBackground = true;
			errors.Start();
			ReadLines(m_Process.StandardOutput, StdOutReceived);
			errors.Join();
			m_Process.WaitForExit();
			m_Process.Close();
			if (!m_Cancelled && Completed != null) Completed(this, EventArgs.Empty);
			m_Done.Set();
		}

		private void ReadLines(StreamReader reader, DataReceivedHandler handler)
		{
			string line;
			while ((line = reader.ReadLine()) != null) Raise(handler, line);
		}

		private void Raise(DataReceivedHandler handler, string line)
		{
			if (handler != null) handler(this, new DataReceivedEventArgs(line));
		}

		/// <summary>
		/// Returns once the process has ended and every line has been raised.
		/// </summary>
		public void WaitUntilDone()
		{
			m_Done.WaitOne();
		}

		public void Cancel()
		{
			m_Cancelled = true;
			// Killed without asking HasExited first: Mono may answer it for an older process
			// that had the same id. One that has ended already throws.
			try {
				if (m_Process != null) m_Process.Kill();
			}
			catch (Exception) {}
			if (Cancelled != null) Cancelled(this, EventArgs.Empty);
		}
	}
}
