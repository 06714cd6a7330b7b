/*
 * Manages the engine's unmanaged state: zero-filled native blocks, GCHandles that let structs
 * refer to managed strings, arrays and processes, byte-per-channel images in cv.Mat, and trees of
 * compiled script operations. testScript turns indented script text into a ScriptOperations tree,
 * and ScriptOperations_next and ScriptOperations_advance step through one level of it. Teardown
 * grows in depth: close stops one operation's process, abort stops them across a tree, and reset
 * also frees images, handles and arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using BioImageOperation;

/// <summary>C-style functions over the engine's unmanaged structs.</summary>
public static unsafe class Globals
{
	/// <summary>
	/// Positions double as indexes into the compiled argument array, and None (0) holds the
	/// unlabelled argument.
	/// </summary>
	public enum ArgumentLabel { None, Label, Width, Height, ColorMode, Display, Fps }

	public static void *alloc(int size)
	{
		IntPtr memory = Marshal.AllocHGlobal(size);
		// Every block is zero-filled, so new structs start with null pointers, zero handles and
		// zero counts.
		Marshal.Copy(new byte[size], 0, memory, size);
		return (void *)memory;
	}

	public static T *alloc<T>() where T : unmanaged
	{
		return (T *)alloc(sizeof(T));
	}

	public static void free(void *memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	public static IntPtr toHandle(object value)
	{
		// A normal handle keeps value alive until freeHandle, and IntPtr.Zero marks no object
		// throughout.
		return GCHandle.ToIntPtr(GCHandle.Alloc(value));
	}

	public static object fromHandle(IntPtr handle)
	{
		return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target;
	}

	public static void freeHandle(IntPtr handle)
	{
		if (handle != IntPtr.Zero) GCHandle.FromIntPtr(handle).Free();
	}

	public static bool isMatValid(cv.Mat *image)
	{
		return image != null && image->data != null;
	}

	public static int Mat_size(cv.Mat *image)
	{
		return image->rows * image->cols * image->channels;
	}

	public static void Mat_create(cv.Mat *image, int rows, int cols, int channels)
	{
		// When the shape already matches, the existing buffer and its old pixels are kept; only a
		// new shape gets a fresh zero-filled block.
		if (image->rows != rows || image->cols != cols || image->channels != channels)
		{
			Mat_free(image);
			*image = new cv.Mat { rows = rows, cols = cols, channels = channels, data = (byte *)alloc(rows * cols * channels) };
		}
	}

	public static void Mat_free(cv.Mat *image)
	{
		free(image->data);
		*image = new cv.Mat();
	}

	public static void Mat_copy(cv.Mat *dest, cv.Mat *source)
	{
		Mat_create(dest, source->rows, source->cols, source->channels);
		Buffer.MemoryCopy(source->data, dest->data, Mat_size(dest), Mat_size(dest));
	}

	public static void Mat_calculate(cv.Mat *image, cv.Mat *other, Func<int, int, double> calculate)
	{
		for (int i = 0; i < Mat_size(image); i++)
		{
			// The result is clamped to 0..255. When channel counts differ, other is read at the
			// first channel of the same pixel: with 3 channels in image and 1 in other, i = 5 is
			// pixel 1, so other index 1 is read.
			image->data[i] = (byte)Math.Max(0, Math.Min(255, calculate(image->data[i], other->data[other->channels == image->channels ? i : i / image->channels * other->channels])));
		}
	}

	public static Bitmap Mat_toBitmap(cv.Mat *image)
	{
		Bitmap bitmap = new Bitmap(image->cols, image->rows, PixelFormat.Format32bppArgb);
		BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
		// Format32bppArgb stores B, G, R, A with a stride of exactly cols * 4, so the buffer is
		// walked linearly. Missing colour channels repeat channel 0, so grey 80 becomes 80, 80,
		// 80, and a missing alpha becomes 255.
		for (int i = 0; i < image->rows * image->cols * 4; i++)
		{
			int c = i % 4;
			((byte *)data.Scan0)[i] = c < image->channels ? image->data[i / 4 * image->channels + c] : c < 3 ? image->data[i / 4 * image->channels] : (byte)255;
		}
		bitmap.UnlockBits(data);
		return bitmap;
	}

	public static void testScript(ScriptOperations *operations, string script, int level)
	{
		List<string> lines = new List<string>(), inner = new List<string>();
		int indent = -1;
		// Indentation is measured against the first non-blank line. Deeper lines become the body
		// of the preceding top-level line and are parsed recursively: "A()\n\tB()\nC()" gives
		// lines A() and C(), with "\tB()\n" as the body of A.
		foreach (string line in script.Split('\n'))
		{
			int lineIndent = line.Length - line.TrimStart().Length;
			if (line.Trim() == "") continue;
			if (indent < 0) indent = lineIndent;
			if (lineIndent > indent) inner[lines.Count - 1] += line + "\n";
			else
			{
				lines.Add(line.Trim());
				inner.Add("");
			}
		}
		// The block is zero-filled, so every operation starts uncompiled, with no source, image or
		// children.
		operations->operations = (ScriptOperation *)alloc(lines.Count * sizeof(ScriptOperation));
		operations->count = lines.Count;
		for (int i = 0; i < lines.Count; i++)
		{
			ScriptOperation *operation = operations->operations + i;
			operation->line = toHandle(lines[i]);
			try
			{
				ScriptOperation_compile(operation);
			}
			catch (Exception e)
			{
				// Only compilation is inside the try, so an error from a nested body passes up
				// unchanged and names its own line.
				throw new FormatException("Line " + lines[i] + ": " + e.Message);
			}
			testScript(&operation->innerOperations, inner[i], level + 1);
		}
	}

	public static void ScriptOperation_compile(ScriptOperation *operation)
	{
		// A non-zero arguments handle means the line is already compiled.
		if (operation->arguments != IntPtr.Zero) return;
		Match match = Regex.Match((string)fromHandle(operation->line), @"^(\w+)\((.*)\)$");
		if (!match.Success) throw new FormatException("not Name(arguments)");
		operation->type = (ScriptOperationType)Enum.Parse(typeof(ScriptOperationType), match.Groups[1].Value);
		string[] arguments = new string[Enum.GetNames(typeof(ArgumentLabel)).Length];
		// Values run to the next comma. "SaveVideo(v.avi, Fps=5)" stores "v.avi" at None and "5"
		// at Fps. An unknown label throws, and a repeated label keeps its last value.
		foreach (Match argument in Regex.Matches(match.Groups[2].Value, @"\s*(?:(\w+)\s*=)?([^,]+)"))
		{
			string label = argument.Groups[1].Value;
			arguments[label == "" ? 0 : (int)Enum.Parse(typeof(ArgumentLabel), label)] = argument.Groups[2].Value.Trim();
		}
		operation->arguments = toHandle(arguments);
	}

	public static string getOperationArgument(ScriptOperation *operation, ArgumentLabel label)
	{
		return ((string[])fromHandle(operation->arguments))[(int)label];
	}

	public static T getOperationArgument<T>(ScriptOperation *operation, ArgumentLabel label, T value)
	{
		string argument = getOperationArgument(operation, label);
		// Absent arguments fall back to value. Enums parse by name, and other types convert with
		// the invariant culture, so "5" for a double gives 5.0.
		if (argument == null) return value;
		if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), argument);
		return (T)Convert.ChangeType(argument, typeof(T), CultureInfo.InvariantCulture);
	}

	public static ScriptOperation *ScriptOperations_next(ScriptOperations *operations)
	{
		// Past the end, current is rewound before null is returned, so the next pass over this
		// level starts from the top.
		if (operations->current < operations->count) return operations->operations + operations->current;
		operations->current = 0;
		return null;
	}

	public static void ScriptOperations_advance(ScriptOperations *operations)
	{
		operations->current++;
	}

	public static void ScriptOperation_close(ScriptOperation *operation)
	{
		// The exchange hands the handle to exactly one caller, so two closes of the same operation
		// cannot both dispose its process.
		IntPtr handle = Interlocked.Exchange(ref operation->source, IntPtr.Zero);
		Process process = fromHandle(handle) as Process;
		if (process != null)
		{
			// Closing stdin signals end of input to the child, which lets an encoder finish its
			// file before WaitForExit returns.
			process.StandardInput.Close();
			process.StandardOutput.Close();
			process.WaitForExit();
			process.Dispose();
		}
		freeHandle(handle);
	}

	public static void ScriptOperations_abort(ScriptOperations *operations)
	{
		for (ScriptOperation *operation = operations->operations; operation < operations->operations + operations->count; operation++)
		{
			ScriptOperation_close(operation);
			ScriptOperations_abort(&operation->innerOperations);
		}
	}

	public static void ScriptOperations_reset(ScriptOperations *operations)
	{
		// Processes are stopped across the whole tree before any image or handle is freed.
		ScriptOperations_abort(operations);
		for (ScriptOperation *operation = operations->operations; operation < operations->operations + operations->count; operation++)
		{
			ScriptOperations_reset(&operation->innerOperations);
			Mat_free(&operation->image);
			freeHandle(operation->line);
			freeHandle(operation->arguments);
		}
		free(operations->operations);
		*operations = new ScriptOperations();
	}

	public static cv.Mat *ImageItemList_findLabel(ImageItemList *list, string label, bool add)
	{
		ImageItem *item;
		// This is a linear search by string equality. A new item goes at the head with an empty
		// image, and the returned pointer points into that item.
		for (item = list->first; item != null; item = item->next)
		{
			if ((string)fromHandle(item->label) == label) return &item->image;
		}
		if (!add) return null;
		item = alloc<ImageItem>();
		item->label = toHandle(label);
		item->next = list->first;
		list->first = item;
		return &item->image;
	}

	public static void ImageItemList_reset(ImageItemList *list)
	{
		for (ImageItem *item = list->first; item != null; item = list->first)
		{
			list->first = item->next;
			Mat_free(&item->image);
			freeHandle(item->label);
			free(item);
		}
	}

	public static void AverageBuffer_reset(AverageBuffer *buffer)
	{
	}

	public static void ImageSeries_reset(ImageSeries *series)
	{
	}

	public static void AccumBuffer_reset(AccumBuffer *buffer)
	{
	}

	public static void ImageTrackers_reset(ImageTrackers *trackers)
	{
	}

	public static void ImageTracker_clearTrackers(ImageTrackers *trackers)
	{
	}

	public static Process startProgram(string name, string arguments)
	{
		// No shell is used, and all three streams are redirected so callers can write frames in
		// and read frames, probe output and errors back.
		return Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
	}

	public static string getFolder(string filePath)
	{
		return Path.GetDirectoryName(Path.GetFullPath(filePath));
	}

	public static string formatException(Exception e)
	{
		return e.GetType().Name + ": " + e.Message;
	}
}
