namespace Adobe.Flash.Container
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// The progress window of save and preview, and the settings of the run it shows. Worker
	/// threads only record what they report; the dialog's own timer puts it on screen, so no call
	/// blocks or is lost, even one that comes before the window is up. An End that came first
	/// closes the window as soon as it is shown.
	/// </summary>
	public class ProgressDialog : Form, IProgressCallback
	{
		private Label m_Status = new Label();
		private ProgressBar m_Progress = new ProgressBar();
		private Button m_Cancel = new Button();
		private Timer m_Timer = new Timer();

		private readonly object m_Lock = new object();
		private string m_StatusText = "";
		private int m_Minimum = 0;
		private int m_Maximum = 100;
		private int m_Value = 0;
		private bool m_Marquee = false;
		private volatile bool m_Ended = false;
		private volatile bool m_Aborting = false;

		public ProgressDialog()
		{
			this.ClientSize = new Size(384, 104);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			m_Status.SetBounds(12, 12, 360, 20);
			m_Progress.SetBounds(12, 38, 360, 20);
			m_Cancel.SetBounds(297, 68, 75, 25);
			m_Cancel.Text = GuideManager.Instance.MainApp.GetResourceString("Cancel");
			m_Cancel.Click += delegate { this.Abort(); };
			this.Controls.AddRange(new Control[] { m_Status, m_Progress, m_Cancel });
			m_Timer.Interval = 50;
			m_Timer.Tick += new EventHandler(this.ShowState);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			m_Timer.Start();
		}

		private void ShowState(object sender, EventArgs e)
		{
			lock (m_Lock) {
				m_Status.Text = m_StatusText;
				m_Progress.Style = m_Marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
				m_Progress.Minimum = m_Minimum;
				m_Progress.Maximum = m_Maximum;
				m_Progress.Value = Math.Max(m_Minimum, Math.Min(m_Maximum, m_Value));
				m_Cancel.Enabled = !m_Aborting;
			}
			// Closed again at every tick until it is, in case a window above kept it open.
			if (m_Ended) this.Close();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			m_Timer.Stop();
			base.OnFormClosed(e);
		}

		public void Init()
		{
			m_Ended = false;
			m_Aborting = false;
		}

		public void Begin(int minimum, int maximum)
		{
			lock (m_Lock) {
				m_Marquee = false;
				m_Minimum = minimum;
				m_Maximum = maximum;
				m_Value = minimum;
			}
		}

		public void Begin()
		{
			lock (m_Lock) m_Marquee = true;
		}

		public void SetRange(int minimum, int maximum)
		{
			lock (m_Lock) {
				m_Minimum = minimum;
				m_Maximum = maximum;
			}
		}

		public void SetStatus(string text)
		{
			lock (m_Lock) m_StatusText = text;
		}

		public void StepTo(int val)
		{
			lock (m_Lock) m_Value = val;
		}

		public void Increment(int val)
		{
			lock (m_Lock) m_Value += val;
		}

		public void End()
		{
			m_Ended = true;
		}

		public void Abort()
		{
			m_Aborting = true;
		}

		public bool IsAborting
		{
			get { return m_Aborting; }
		}

		public string ResponseMsg { get; set; }
		public bool Result { get; set; }
		public string BasePath { get; set; }
		public int GuideIndex { get; set; }
		public bool IsPreview { get; set; }
		public bool ExcludeScripting { get; set; }
		public bool QuickPreview { get; set; }
		public bool PdfPreview { get; set; }
		public bool CompileRequired { get; set; }
	}
}
