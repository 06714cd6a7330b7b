/*
 * Lists every kind of script operation and the save-format choices, and defines ScriptOperation
 * and ScriptOperations. A ScriptOperation holds its kind, three native pointers, an image, two
 * frame counters and its own ScriptOperations. A ScriptOperations reaches its ScriptOperation
 * values through a pointer, so operations can nest to any depth.
 */
using System;
using System.Diagnostics;

namespace BioImageOperation {
    public enum SaveFormat { ByTime, ByLabel, Split }
    public enum ScriptOperationType {
        None,
        SetPath,
        CreateImage, OpenImage, OpenVideo, OpenCapture,
        SaveImage, SaveVideo,
        ShowImage, StoreImage, GetImage,
        Grayscale, Color, ColorAlpha,
        GetSaturation, GetHsValue, GetHsLightness,
        Scale, Crop, Mask,
        Threshold,
        Difference, DifferenceAbs, Add, Multiply,
        Invert, RollingBall,
        UpdateBackground, UpdateAverage,
        AddSeries, GetSeriesMedian,
        AddAccum, GetAccum,
        CreateClusters, CreateTracks, CreatePaths,
        DrawClusters, DrawTracks, DrawPaths,
        SaveClusters, SaveTracks, SavePaths,
        ShowTrackInfo, DrawTrackInfo,
        SaveTrackInfo,
        SaveTrackLog,
        DrawLegend,
        Wait,
        Debug
    }

    /// <summary>
    /// Declared unsafe so members may use pointers.
    /// </summary>
    public unsafe struct ScriptOperation {
        public ScriptOperationType type;
        /// <summary>
        /// These are raw pointer-sized handles, not managed strings, so the struct stays unmanaged.
        /// </summary>
        public IntPtr line, arguments, source;
        /// <summary>
        /// Embedded by value; the link back to ScriptOperation goes only through a pointer, which
        /// keeps the struct size finite.
        /// </summary>
        public ScriptOperations innerOperations;
        public cv.Mat image;
        public int frame, frames;
    }
    public unsafe struct ScriptOperations {
        /// <summary>
        /// Unmanaged pointer to ScriptOperation values, which the garbage collector does not track.
        /// </summary>
        public ScriptOperation *operations;
        public int count, current;
    };


}
