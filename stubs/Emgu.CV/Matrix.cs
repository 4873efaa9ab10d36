// Stand-in for Emgu CV's Matrix, which no registry here serves: a rows x cols array of values.
namespace Emgu.CV
{
    public class Matrix<TDepth> where TDepth : struct
    {
        public TDepth[,] Data { get; }

        public Matrix(int rows, int cols)
        {
            Data = new TDepth[rows, cols];
        }
    }
}
