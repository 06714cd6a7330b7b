/*
 * Runs one compiled script operation on the image passed on by the previous one. Each operation
 * first copies its input into its own image, so operations that leave pixels alone pass them
 * through. The source cases decode frames through ffprobe and ffmpeg processes and run their
 * indented children once per frame. Any exception becomes one reported error and sets abort.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BioImageOperation;

using static Globals;

public partial class ScriptProcessing
{
	public unsafe bool processOperation(ScriptOperation *operation, ScriptOperation *prevOperation)
	{
		// The first operation at a level reads dummyImage as its input.
		cv.Mat *image = prevOperation != null ? &prevOperation->image : dummyImage;
		cv.Mat *output = &operation->image;
		string argument = getOperationArgument(operation, ArgumentLabel.None);
		string path = Path.Combine(basePath, argument ?? "");
		cv.Mat *labelImage = getLabelOrCurrentImage(operation, image, false);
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
					// output is freed first because the copy above already gave it the input's
					// shape, and Mat_create would keep those pixels. Freeing makes the new image
					// zero-filled. Width and Height default to the last source's size.
					Mat_free(output);
					Mat_create(output, getOperationArgument(operation, ArgumentLabel.Height, sourceHeight), getOperationArgument(operation, ArgumentLabel.Width, sourceWidth), new int[] { 1, 3, 4 }[(int)getOperationArgument(operation, ArgumentLabel.ColorMode, ImageColorMode.Color)]);
					break;
				case ScriptOperationType.OpenImage:
				case ScriptOperationType.OpenVideo:
				case ScriptOperationType.OpenCapture:
					return processSource(operation, path);
				case ScriptOperationType.SaveImage:
					using (Bitmap bitmap = Mat_toBitmap(getLabelOrCurrentImage(operation, image, true)))
					{
						// The * becomes the four-digit frame number, so frame 2 gives out0002.png.
						// The format follows the extension, with PNG as the default.
						bitmap.Save(path.Replace("*", sourceFrameNumber.ToString("D4")), path.EndsWith(".jpg") ? ImageFormat.Jpeg : path.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Png);
					}
					break;
				case ScriptOperationType.SaveVideo:
					image = getLabelOrCurrentImage(operation, image, true);
					// The encoder starts on the first frame, using that frame's shape and
					// channels. Later frames go raw to its stdin until ScriptOperation_close ends
					// it.
					if (operation->source == IntPtr.Zero) operation->source = toHandle(startProgram("ffmpeg", "-v error -y -f rawvideo -pix_fmt " + (image->channels == 1 ? "gray" : image->channels == 3 ? "bgr24" : "bgra") + " -s " + image->cols + "x" + image->rows + " -r " + getOperationArgument(operation, ArgumentLabel.Fps, sourceFps).ToString(CultureInfo.InvariantCulture) + " -i - \"" + path + "\""));
					new UnmanagedMemoryStream(image->data, Mat_size(image)).CopyTo(((Process)fromHandle(operation->source)).StandardInput.BaseStream);
					break;
				case ScriptOperationType.ShowImage:
					observer.displayImage(labelImage, getOperationArgument(operation, ArgumentLabel.Display, 0));
					break;
				case ScriptOperationType.StoreImage:
					Mat_copy(ImageItemList_findLabel(imageList, argument, true), image);
					break;
				case ScriptOperationType.GetImage:
					Mat_copy(output, labelImage);
					break;
				case ScriptOperationType.Threshold:
					double level = double.Parse(argument, CultureInfo.InvariantCulture);
					// level is a fraction of 255: with 0.5, a value of 200 becomes 255 and 100
					// becomes 0.
					Mat_calculate(output, image, (value, other) => value >= level * 255 ? 255 : 0);
					break;
				case ScriptOperationType.Difference:
					// Negative results clamp to 0: 255 - 200 gives 55, and 0 - 100 gives 0.
					Mat_calculate(output, labelImage, (value, other) => value - other);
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
			// Only the first error is shown; errors raised once abort is set stay silent.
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
			bool capture = operation->type == ScriptOperationType.OpenCapture;
			string input = capture ? "-f v4l2 -i /dev/video" + getOperationArgument(operation, ArgumentLabel.None) : (operation->type == ScriptOperationType.OpenImage ? "-f image2 -pattern_type glob" : "") + " -i \"" + path + "\"";
			Process probe = startProgram("ffprobe", "-v error -select_streams v -show_entries stream=width,height,r_frame_rate,nb_read_frames" + (capture ? "" : " -count_frames") + " -of csv=p=0 " + input);
			// Probe output such as "8,6,25/1,3" gives width 8, height 6, 25 / 1 fps and 3 frames.
			// Capture skips frame counting, so frames can stay 0, and the status then shows only
			// the frame number.
			string[] info = probe.StandardOutput.ReadToEnd().Split(',', '/');
			string error = probe.StandardError.ReadToEnd();
			if (error != "") throw new IOException(error);
			sourceWidth = int.Parse(info[0]);
			sourceHeight = int.Parse(info[1]);
			sourceFps = double.Parse(info[2]) / double.Parse(info[3]);
			int.TryParse(info[4], out operation->frames);
			operation->frame = 0;
			operation->source = toHandle(startProgram("ffmpeg", "-v error " + input + " -f rawvideo -pix_fmt bgr24 -"));
		}
		Mat_create(output, sourceHeight, sourceWidth, 3);
		// Each call reads exactly one bgr24 frame. A short read means the stream ended, so the
		// decoder is closed and true is returned without running the children.
		byte[] frame = new BinaryReader(((Process)fromHandle(operation->source)).StandardOutput.BaseStream).ReadBytes(Mat_size(output));
		if (frame.Length < Mat_size(output))
		{
			ScriptOperation_close(operation);
			return true;
		}
		Marshal.Copy(frame, 0, (IntPtr)output->data, frame.Length);
		if (operation->frames > 0) observer.showStatus(operation->frame, operation->frames);
		else observer.showStatus(operation->frame);
		sourceFrameNumber = operation->frame++;
		// Children run with this frame as their input; false reports that a frame was delivered.
		processOperations(&operation->innerOperations, operation);
		return false;
	}
}
