/*
 * Declares color-mode and palette enums and ImageItem, a node holding a label pointer and an
 * image.
 */
namespace BioImageOperation {
    public enum ImageColorMode { GrayScale, Color, ColorAlpha };
    public enum Palette {Grayscale, Heat, Rainbow }
    unsafe internal struct ImageItem {
        public System.IntPtr label;
        public cv.Mat image;
        /// <summary>
        /// Points to another ImageItem, so items can be chained into a singly linked list.
        /// </summary>
        public ImageItem *next;
    }
}
