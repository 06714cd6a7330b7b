/*
 * Runs a parsed image-processing script on a background thread, sharing a set of natively
 * allocated buffers, lists and trackers across its operations. startProcess resets all state,
 * checks the script with testScript and starts processThreadMethod. That method walks the
 * operations through processOperations until the list runs out or abort is set, then calls
 * doAbort. reset clears source metadata and every buffer between runs, while cleanup resets and
 * then frees the allocations, so none of the pointers may be used after Dispose.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BioImageOperation;

using static Globals;

public partial class ScriptProcessing: IDisposable
{
	public Observer observer;

	public Thread processThread;

	public unsafe ScriptOperations *scriptOperations;
	public unsafe ImageItemList *imageList;
	public unsafe AverageBuffer *backgroundBuffer;
	public unsafe AverageBuffer *averageBuffer;
	public unsafe ImageSeries *imageSeries;
	public unsafe AccumBuffer *accumBuffer;
	public unsafe ImageTrackers *imageTrackers;
	
	public unsafe cv.Mat *dummyImage;

	public string basePath;
	
	public int sourceWidth;
	public int sourceHeight;
	public double sourceFps;
	public int sourceFrameNumber;

	public double logPower;
	public Palette logPalette;
	
	public bool abort;
	public bool debugMode;

	/// <summary>
	/// Every pointer is allocated here and stays owned by this instance until cleanup frees it.
	/// </summary>
	public unsafe ScriptProcessing(Observer observer)
	{
		this.observer = observer;
		this.scriptOperations = alloc<ScriptOperations>();
		this.imageList = alloc<ImageItemList>();
		this.backgroundBuffer = alloc<AverageBuffer>();
		this.averageBuffer = alloc<AverageBuffer>();
		this.imageSeries = alloc<ImageSeries>();
		this.accumBuffer = alloc<AccumBuffer>();
		this.imageTrackers = alloc<ImageTrackers>();
		this.dummyImage = alloc<cv.Mat>();
	}

	public unsafe void cleanup()
	{
		// Resetting first clears each buffer through its own reset routine before its memory is
		// released.
		this.reset();
		free(this.scriptOperations);
		free(this.imageList);
		free(this.backgroundBuffer);
		free(this.averageBuffer);
		free(this.imageSeries);
		free(this.accumBuffer);
		free(this.imageTrackers);
		free(this.dummyImage);
	}

	public unsafe void reset() 
	{ 
		this.basePath = "";
	
		this.sourceWidth = 0;
		this.sourceHeight = 0;
		this.sourceFps =0;
		this.sourceFrameNumber = 0;
		
		this.logPower = 0;
		
		this.abort = false;
		
		ScriptOperations_reset(this.scriptOperations);
		ImageItemList_reset(this.imageList);
		AverageBuffer_reset(this.backgroundBuffer);
		AverageBuffer_reset(this.averageBuffer);
		ImageSeries_reset(this.imageSeries);
		AccumBuffer_reset(this.accumBuffer);
		ImageTrackers_reset(this.imageTrackers);
		
		this.observer.resetImages();
	}
	
	/// <summary>
	/// Returns false if testScript throws; the error is shown and doAbort(true) stops any worker
	/// thread that is still alive.
	/// </summary>
	public unsafe bool startProcess(string filePath, string script)
	{
		this.reset();
		
		this.basePath = getFolder(filePath);
		
		try
		{
			testScript(this.scriptOperations, script, 0);
			
			observer.resetProgressTimer();
			
			this.processThread = new Thread(processThreadMethod);
			this.processThread.Start();
		}
		catch (Exception e) 
		{ 
			observer.showErrorMessage(formatException(e));
			
			doAbort(true);
			
			return false; 
		}
		
		return true;
	}
	
	public unsafe void processThreadMethod()
	{
		this.processOperations(this.scriptOperations, null);
		
		this.doAbort(false);
	}
	
	/// <summary>
	/// Each pass fetches the next operation, compiles it and runs it. The list only moves on when
	/// processOperation returns true, so an operation that returns false is fetched and run again
	/// on the next pass. The loop ends when next returns null or abort is set.
	/// </summary>
	public unsafe void processOperations(ScriptOperations *operations, ScriptOperation *prevOperation)
	{
		ScriptOperation *operation;

		if (!this.abort)
		{
			do
			{
				operation = ScriptOperations_next(operations);
				
				if (operation == null) break;
				
				ScriptOperation_compile(operation);
				
				bool advance = this.processOperation(operation, prevOperation);
				
				if (advance) 
				{
					ScriptOperations_advance(operations);
				}
				
				prevOperation = operation;
			}
			while (!this.abort);
		}
	}

	/// <summary>
	/// explicitArgument picks the Label argument over the unnamed one; if no valid image carries
	/// that label, the caller's currentImage is returned instead.
	/// </summary>
	public unsafe cv.Mat *getLabelOrCurrentImage(ScriptOperation *operation, cv.Mat *currentImage, bool explicitArgument)
	{
		cv.Mat *image; 
		
		string label; 
		
		if (explicitArgument) label = getOperationArgument(operation, ArgumentLabel.Label);
		else label = getOperationArgument(operation, ArgumentLabel.None);
		
		image = ImageItemList_findLabel(this.imageList, label, false);
		
		if (isMatValid(image)) return image;
		
		return currentImage;
	}

	/// <summary>
	/// Converts a frame index to seconds when the frame rate is known, for example frame 50 at 25
	/// fps gives 2; with no frame rate the frame number itself is returned.
	/// </summary>
	public double getTime(int frame)
	{
		if (this.sourceFps > 0) return frame/this.sourceFps;
		
		return frame;
	}

	/// <summary>
	/// abort is set first so processOperations stops at its next check. With tryKill, a live worker
	/// gets 100 ms before it is aborted and joined; trackers, operations and the UI are then
	/// cleared.
	/// </summary>
	public unsafe void doAbort(bool tryKill)
	{
		this.abort = true;
		
		if (tryKill) 
		{
			Thread thread = this.processThread;
			
			if (thread != null && thread.IsAlive)
			{
				Thread.Sleep(100);
				thread.Abort();	
				thread.Join();
			}
		}
		
		ImageTracker_clearTrackers(this.imageTrackers);
		
		ScriptOperations_abort(this.scriptOperations);
		
		this.observer.resetUI();
		
		this.observer.clearStatus();
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			cleanup();
		}
	}

	/// <summary>
	/// Only this disposing path reaches cleanup and frees the native memory.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
