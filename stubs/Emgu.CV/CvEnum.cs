// Stand-in for Emgu CV's enums, which no registry here serves: the values that MainWindow names.
namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U = 0 }

    public enum LineType { EightConnected = 8 }

    public enum DxtType { Forward = 0 }
}
