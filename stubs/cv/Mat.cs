// Stand-in for OpenCV's image type, which no package here serves as an unmanaged struct:
// rows x cols pixels of channels 8-bit values each (BGR or BGRA order) in unmanaged memory.
namespace cv
{
	public unsafe struct Mat
	{
		public int rows;
		public int cols;
		public int channels;
		public byte *data;
	}
}
