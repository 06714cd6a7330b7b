/*
 * Runs scripts end to end through ScriptProcessing, in a fresh temporary folder for each test
 * instance, with the test class acting as Observer. run waits for the worker thread, so the files
 * and recorded messages can be checked afterwards. Only showInfo, displayImage and
 * showErrorMessage record anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using BioImageOperation;
using Xunit;

public class ScriptTests : Observer
{
	List<string> errors = new List<string>(), shown = new List<string>();
	string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scripttests", Guid.NewGuid().ToString())).FullName;
	ScriptProcessing processing;

	public ScriptTests()
	{
		processing = new ScriptProcessing(this);
	}

	bool run(string script)
	{
		bool started = processing.startProcess(Path.Combine(folder, "script.txt"), script);
		processing.processThread?.Join();
		return started;
	}

	void image(string name, int width, int height, Func<int, int, Color> color)
	{
		using (Bitmap bitmap = new Bitmap(width, height))
		{
			for (int x = 0; x < width; x++) for (int y = 0; y < height; y++) bitmap.SetPixel(x, y, color(x, y));
			bitmap.Save(Path.Combine(folder, name));
		}
	}

	Color pixel(string name, int x, int y)
	{
		using (Bitmap bitmap = new Bitmap(Path.Combine(folder, name))) return bitmap.GetPixel(x, y);
	}

	[Fact]
	public void FrameSeriesRunsIndentedLinesPerFrame()
	{
		// Frame i has red i * 50, green x * 10 and blue y * 20, so pixel (3, 2) of each saved
		// frame is (i * 50, 30, 40).
		for (int i = 0; i < 3; i++) image("in" + i + ".png", 8, 6, (x, y) => Color.FromArgb(i * 50, x * 10, y * 20));
		Assert.True(run("OpenImage(in?.png)\n\tStoreImage(frame)\n\tSaveImage(out*.png)\n\tSaveVideo(v.avi, Fps=5)\nCreateImage(Width=2, Height=2)\nShowImage(Display=1)\nGetImage(frame)\nSaveImage(last.png)"));
		// This decodes the AVI written above; its three frames must come back as v0000 to v0002 at
		// the original 8x6 size.
		run("OpenVideo(v.avi)\n\tSaveImage(v*.png)");
		Assert.Empty(errors);
		for (int i = 0; i < 3; i++) Assert.Equal(Color.FromArgb(i * 50, 30, 40), pixel("out000" + i + ".png", 3, 2));
		// GetImage replaces the 2x2 created image with the last stored frame (i = 2), so pixel (1,
		// 0) of last.png is (100, 10, 0).
		Assert.Equal(Color.FromArgb(100, 10, 0), pixel("last.png", 1, 0));
		Assert.Equal(new[] { "display 1 2x2" }, shown);
		Assert.Equal(3, Directory.GetFiles(folder, "v*.png").Length);
		Assert.Equal(new Size(8, 6), new Bitmap(Path.Combine(folder, "v0002.png")).Size);
	}

	[Theory]
	[InlineData("Foo(1)")]
	[InlineData("OpenImage x.png")]
	[InlineData("Wait(1, Bad=2)")]
	public void BadLineIsReportedAndNothingRuns(string line)
	{
		// The bad line is nested under SaveImage, so a compile error at any depth must stop the
		// run before a.png is written.
		Assert.False(run("CreateImage(Width=1, Height=1)\nSaveImage(a.png)\n\t" + line));
		Assert.Contains(line, Assert.Single(errors));
		Assert.False(File.Exists(Path.Combine(folder, "a.png")));
	}

	[Fact]
	public void ValueOperationsSaturate()
	{
		image("c.png", 1, 1, (x, y) => Color.FromArgb(200, 100, 50));
		run("OpenImage(c.png)\nStoreImage(c)\nThreshold(0.5)\nSaveImage(t.png)\nDifference(c)\nSaveImage(d.png)\nThreshold(abc)");
		// Pixel c is (200, 100, 50). Threshold 0.5 gives (255, 0, 0), and subtracting c from that
		// clamps to (55, 0, 0). Threshold(abc) then fails to parse and is the single reported
		// error.
		Assert.Equal(Color.FromArgb(255, 0, 0), pixel("t.png", 0, 0));
		Assert.Equal(Color.FromArgb(55, 0, 0), pixel("d.png", 0, 0));
		Assert.Contains("FormatException", Assert.Single(errors));
	}

	[Fact]
	public void AbortStopsALongRun()
	{
		image("w.png", 1, 1, (x, y) => Color.White);
		Stopwatch watch = Stopwatch.StartNew();
		// Each frame waits 10 s. The abort after 300 ms must end the thread well before that, skip
		// the later SaveImage and report no error.
		Assert.True(processing.startProcess(Path.Combine(folder, "script.txt"), "OpenImage(w.png)\n\tWait(10000)\nSaveImage(a.png)"));
		Thread.Sleep(300);
		processing.doAbort(true);
		Assert.False(processing.processThread.IsAlive);
		Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
		Assert.False(File.Exists(Path.Combine(folder, "a.png")));
		Assert.Empty(errors);
	}

	void Observer.resetUI() { }
	void Observer.resetImages() { }
	void Observer.resetProgressTimer() { }
	void Observer.clearStatus() { }
	void Observer.showStatus(string status, double progress) { }
	void Observer.showStatus(string label, int i, int tot, bool showFrameProgress) { }
	void Observer.showStatus(int i, int tot) { }
	void Observer.showStatus(int i) { }
	void Observer.showInfo(string info, int displayi) { shown.Add(info); }
	unsafe void Observer.displayImage(cv.Mat *image, int displayi) { shown.Add("display " + displayi + " " + image->cols + "x" + image->rows); }
	void Observer.showErrorMessage(string message) { errors.Add(message); }
}
