/*
 * Declares the callback interface that an implementer provides to receive resets, status and
 * progress updates, info text, images for a numbered display, and error messages.
 */
using System.Runtime.InteropServices;

namespace BioImageOperation {
    public interface Observer {

        void resetUI();

        void resetImages();

        void resetProgressTimer();

        void clearStatus();

        void showStatus(string status, double progress);

        /// <summary>
        /// The flag is marshalled as a one-byte value when this is called across interop.
        /// </summary>
        void showStatus(string label, int i, int tot, [MarshalAs(UnmanagedType.U1)] bool showFrameProgress);

        void showStatus(int i, int tot);

        void showStatus(int i);

        void showInfo(string info, int displayi);

        /// <summary>
        /// Takes a raw pointer to the image, so callers must be in an unsafe context.
        /// </summary>
        unsafe void displayImage(cv.Mat* image, int displayi);

        void showErrorMessage(string message);

    };
}
