// Stand-in for Emgu CV's Matrix, which no registry here serves: a rows x cols array of values
// with channels values per element, held in managed memory.
using System;

namespace Emgu.CV
{
    public class Matrix<TDepth> : IDisposable where TDepth : struct
    {
        public TDepth[,] Data { get; }

        /// <summary>
        /// Data holds rows x (cols*channels) values; the channels of an element sit side by side.
        /// </summary>
        public Matrix(int rows, int cols, int channels)
        {
            Data = new TDepth[rows, cols * channels];
        }

        /// <summary>
        /// Nothing to free: Data is managed memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
