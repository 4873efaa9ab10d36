// Stand-in for Emgu CV's colour structures, which no registry here serves.
using System.Drawing;

namespace Emgu.CV.Structure
{
    /// <summary>
    /// A colour as blue, green, red (V0, V1, V2).
    /// </summary>
    public struct MCvScalar
    {
        public double V0, V1, V2;

        public MCvScalar(double v0, double v1, double v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
        }

        internal Color Color
        {
            get { return Color.FromArgb((int)V2, (int)V1, (int)V0); }
        }
    }

    public struct Bgr
    {
        public MCvScalar MCvScalar { get; }

        public Bgr(double blue, double green, double red)
        {
            MCvScalar = new MCvScalar(blue, green, red);
        }
    }
}
