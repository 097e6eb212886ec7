namespace Adobe.Flash.Container
{
    using System;
    using System.Windows.Forms;

	/// <summary>
	/// FCHost callbacks
	/// </summary>
	public delegate void TemplateLoadHandler(object sender, EventArgs e);

	/// <summary>
	/// FlashGuideBuilder callbacks
	/// </summary>
	public delegate bool ApplyChanges();
	/// <summary>
	/// FlashGuideBuilder callbacks
	/// </summary>
	public delegate void CloseForm();

	/// <summary>
	/// ProgressDialog GeneratePreview delegate
	/// </summary>
	public delegate void GeneratePreview(ProgressDialog p);

	/// <summary>
	/// ProgressDialog delegate for ShowProgress
	/// </summary>
	public interface IProgressCallback
	{
		/// <summary>
		/// Implementations carry both the progress display and the job settings, so one object is
		/// passed through the whole preview run.
		/// </summary>
		void Init();
		void Begin(int minimum, int maximum);
		void Begin();
		void SetRange(int minimum, int maximum);
		void SetStatus(string text);
        void StepTo(int val);
		void Increment(int val);
		void End();
		void Abort();
		/// <summary>
		/// Has no setter, so only the implementation decides when an abort is in progress.
		/// </summary>
		bool IsAborting { get; }
		string ResponseMsg { get; set; }
		/// <summary>
		/// Settable, so the worker can report its outcome back through the same object it received.
		/// </summary>
		bool Result { get; set; }
		string BasePath { get; set; }
		int GuideIndex { get; set; }
		bool IsPreview { get; set; }
		bool ExcludeScripting { get; set; }
		bool QuickPreview { get; set; }
		bool PdfPreview { get; set; }
		bool CompileRequired { get; set; }
	}

	/// <summary>
	/// SaveCSS file delegate
	/// </summary>
	public delegate string SaveCSSFile( string saveAs, string filter, string copyFrom, bool showDialog);

	/// <summary>
	/// ShowFileDialog delegate
	/// </summary>
	public delegate void ShowFileDialog( string title, string filter, string initDir);

	public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs e);

	public delegate void UpdateCursor(Cursor c);
}
