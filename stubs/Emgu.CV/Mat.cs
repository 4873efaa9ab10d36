// Stand-in for Emgu CV's Mat, which no registry here serves: an 8-bit, 3-channel image held in a
// 24-bit System.Drawing.Bitmap, with only the members that MainWindow calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        public Bitmap Bitmap { get; }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Bitmap = new Bitmap(cols, rows, PixelFormat.Format24bppRgb);
        }

        public void SetTo(MCvScalar value)
        {
            using (Graphics g = Graphics.FromImage(Bitmap)) g.Clear(value.Color);
        }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }
}
