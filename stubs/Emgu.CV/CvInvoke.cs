// Stand-in for Emgu CV's CvInvoke, which no registry here serves: line, polyline and rectangle
// drawing on a Mat's Bitmap, and the forward DFT of a one-column, two-channel (real, imaginary)
// Matrix.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        public static void Line(Mat img, Point pt1, Point pt2, MCvScalar color, int thickness, LineType lineType, int shift)
        {
            using (Graphics g = Graphics.FromImage(img.Bitmap))
            using (Pen pen = new Pen(color.Color, thickness)) g.DrawLine(pen, pt1, pt2);
        }

        public static void Polylines(Mat img, Point[] pts, bool isClosed, MCvScalar color, int thickness, LineType lineType, int shift)
        {
            if (pts.Length < 2) return;
            using (Graphics g = Graphics.FromImage(img.Bitmap))
            using (Pen pen = new Pen(color.Color, thickness))
            {
                if (isClosed) g.DrawPolygon(pen, pts);
                else g.DrawLines(pen, pts);
            }
        }

        /// <summary>
        /// Draws the rectangle's outline, or fills it when thickness is negative.
        /// </summary>
        public static void Rectangle(Mat img, Rectangle rect, MCvScalar color, int thickness, LineType lineType, int shift)
        {
            using (Graphics g = Graphics.FromImage(img.Bitmap))
            {
                if (thickness < 0)
                {
                    using (Brush brush = new SolidBrush(color.Color)) g.FillRectangle(brush, rect);
                }
                else
                {
                    using (Pen pen = new Pen(color.Color, thickness)) g.DrawRectangle(pen, rect);
                }
            }
        }

        /// <summary>
        /// Forward DFT of a one-column complex Matrix, each row one value (channel 0 real, channel
        /// 1 imaginary): X[k] = sum over n of x[n]*e^(-2*pi*i*k*n/N). src and dst may be the same.
        /// </summary>
        public static void Dft(Matrix<double> src, Matrix<double> dst, DxtType flags, int nonzeroRows)
        {
            int n = src.Data.GetLength(0);
            double[,] result = new double[n, 2];
            // e^(-2*pi*i*k*j/N) repeats with k*j mod N, so N values of each are enough.
            double[] cos = new double[n], sin = new double[n];
            for (int m = 0; m < n; m++)
            {
                cos[m] = Math.Cos(-2 * Math.PI * m / n);
                sin[m] = Math.Sin(-2 * Math.PI * m / n);
            }
            for (int k = 0; k < n; k++)
            {
                for (int j = 0; j < n; j++)
                {
                    int m = k * j % n;
                    result[k, 0] += src.Data[j, 0] * cos[m] - src.Data[j, 1] * sin[m];
                    result[k, 1] += src.Data[j, 0] * sin[m] + src.Data[j, 1] * cos[m];
                }
            }
            Array.Copy(result, dst.Data, 2 * n);
        }
    }
}
