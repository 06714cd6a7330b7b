using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using BioImageOperation;

using static Globals;

public partial class ScriptProcessing
{
	public unsafe bool processOperation(ScriptOperation *operation, ScriptOperation *prevOperation)
	{
		cv.Mat *image = prevOperation != null ? &prevOperation->image : dummyImage;
		cv.Mat *output = &operation->image;
		string argument = getOperationArgument(operation, ArgumentLabel.None);
		string path = Path.Combine(basePath, argument ?? "");
		try
		{
			if (debugMode) observer.showStatus((string)fromHandle(operation->line), 0);
			Mat_copy(output, image);
			switch (operation->type)
			{
				case ScriptOperationType.SetPath:
					basePath = path;
					break;
				case ScriptOperationType.CreateImage:
					Mat_free(output);
					Mat_create(output, getOperationArgument(operation, ArgumentLabel.Height, sourceHeight), getOperationArgument(operation, ArgumentLabel.Width, sourceWidth), new int[] { 1, 3, 4 }[(int)getOperationArgument(operation, ArgumentLabel.ColorMode, ImageColorMode.Color)]);
					break;
				case ScriptOperationType.OpenImage:
					return processSource(operation, path);
				case ScriptOperationType.SaveImage:
					using (Bitmap bitmap = Mat_toBitmap(getLabelOrCurrentImage(operation, image, true)))
					{
						bitmap.Save(path.Replace("*", sourceFrameNumber.ToString("D4")), path.EndsWith(".jpg") ? ImageFormat.Jpeg : path.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Png);
					}
					break;
				case ScriptOperationType.ShowImage:
					observer.displayImage(getLabelOrCurrentImage(operation, image, false), getOperationArgument(operation, ArgumentLabel.Display, 0));
					break;
				case ScriptOperationType.StoreImage:
					Mat_copy(ImageItemList_findLabel(imageList, argument, true), image);
					break;
				case ScriptOperationType.GetImage:
					Mat_copy(output, getLabelOrCurrentImage(operation, image, false));
					break;
				case ScriptOperationType.Wait:
					Thread.Sleep(int.Parse(argument));
					break;
				case ScriptOperationType.Debug:
					debugMode = true;
					break;
				default:
					throw new NotSupportedException("Operation not handled: " + operation->type);
			}
		}
		catch (Exception e)
		{
			if (!abort) observer.showErrorMessage(formatException(e));
			abort = true;
		}
		return true;
	}

	unsafe bool processSource(ScriptOperation *operation, string path)
	{
		cv.Mat *output = &operation->image;
		if (operation->source == IntPtr.Zero)
		{
			string[] files = Directory.GetFiles(getFolder(path), Path.GetFileName(path));
			if (files.Length == 0) throw new FileNotFoundException("No file found: " + path);
			Array.Sort(files, StringComparer.Ordinal);
			operation->frames = files.Length;
			operation->frame = 0;
			operation->source = toHandle(files);
		}
		if (operation->frame >= operation->frames)
		{
			ScriptOperation_close(operation);
			return true;
		}
		string file = ((string[])fromHandle(operation->source))[operation->frame];
		using (Bitmap bitmap = new Bitmap(file))
		{
			Mat_fromBitmap(output, bitmap);
		}
		observer.showStatus(Path.GetFileName(file), operation->frame, operation->frames, true);
		sourceWidth = output->cols;
		sourceHeight = output->rows;
		sourceFrameNumber = operation->frame++;
		processOperations(&operation->innerOperations, operation);
		return false;
	}
}
