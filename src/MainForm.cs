/*
 * Hosts the script editor and reports a run's progress, errors and images. Start passes the text
 * to ScriptProcessing and stays disabled until resetUI; Abort and closing the window both request
 * an abort. The processing side calls the Observer methods from its own thread, and each method
 * posts its UI change through run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using static Globals;

namespace BioImageOperation
{
	/// <summary>The program's window: edits and runs a script and shows what it reports.</summary>
	public class MainForm : Form, Observer
	{
		ScriptProcessing scriptProcessing;
		string filePath = "script.txt";
		TextBox scriptText = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, AcceptsTab = true, Dock = DockStyle.Left, Width = 320 };
		Button startButton = new Button { Text = "Start", Dock = DockStyle.Bottom };
		Button abortButton = new Button { Text = "Abort", Dock = DockStyle.Bottom };
		Label statusLabel = new Label { Dock = DockStyle.Bottom };
		Label infoLabel = new Label { Dock = DockStyle.Bottom };
		ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Bottom };
		Stopwatch progressTimer = new Stopwatch();
		Dictionary<int, PictureBox> displays = new Dictionary<int, PictureBox>();

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new MainForm(args));
		}

		public MainForm(string[] args)
		{
			Size = new Size(960, 640);
			// Display 0 is the main picture area; any other index opens its own window on demand.
			Controls.Add(displays[0] = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
			Controls.AddRange(new Control[] { scriptText, infoLabel, statusLabel, progressBar, abortButton, startButton });
			if (args.Length > 0) scriptText.Text = File.ReadAllText(filePath = args[0]);
			scriptProcessing = new ScriptProcessing(this);
			startButton.Click += (sender, e) =>
			{
				startButton.Enabled = false;
				scriptProcessing.startProcess(filePath, scriptText.Text);
			};
			abortButton.Click += (sender, e) => scriptProcessing.doAbort(true);
			FormClosing += (sender, e) => scriptProcessing.doAbort(true);
		}

		void run(Action action)
		{
			// BeginInvoke queues the change on the UI thread, and calls made before the window
			// handle exists are dropped.
			if (IsHandleCreated) BeginInvoke(action);
		}

		public void resetUI()
		{
			run(() => startButton.Enabled = true);
		}

		public void resetImages()
		{
			run(() =>
			{
				foreach (PictureBox display in displays.Values) display.Image = null;
			});
		}

		public void resetProgressTimer()
		{
			progressTimer.Restart();
		}

		public void clearStatus()
		{
			showStatus("", 0);
		}

		public void showStatus(string status, double progress)
		{
			// Elapsed time counts from resetProgressTimer. progress is a 0..1 fraction scaled to
			// the bar's default range of 0..100.
			string text = status == "" ? "" : status + " (" + progressTimer.Elapsed.ToString(@"hh\:mm\:ss") + ")";
			run(() =>
			{
				statusLabel.Text = text;
				progressBar.Value = (int)(progress * 100);
			});
		}

		public void showStatus(string label, int i, int tot, bool showFrameProgress)
		{
			// i is zero-based: i = 4 and tot = 10 show "Frame 5 / 10" at 50 percent.
			showStatus(showFrameProgress ? label + " " + (i + 1) + " / " + tot : label, (i + 1.0) / tot);
		}

		public void showStatus(int i, int tot)
		{
			showStatus("Frame", i, tot, true);
		}

		public void showStatus(int i)
		{
			showStatus("Frame " + (i + 1), 0);
		}

		public void showInfo(string info, int displayi)
		{
			run(() => infoLabel.Text = info);
		}

		public unsafe void displayImage(cv.Mat *image, int displayi)
		{
			// The Bitmap is built on the calling thread, while the Mat's buffer is still valid, so
			// the UI thread only receives the finished Bitmap.
			Bitmap bitmap = Mat_toBitmap(image);
			run(() =>
			{
				PictureBox display;
				// A window the user has closed is recreated for the next image at its index.
				if (!displays.TryGetValue(displayi, out display) || display.IsDisposed)
				{
					Form form = new Form { Text = "Display " + displayi };
					form.Controls.Add(displays[displayi] = display = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
					form.Show(this);
				}
				display.Image = bitmap;
			});
		}

		public void showErrorMessage(string message)
		{
			run(() => MessageBox.Show(this, message));
		}
	}
}
