using QRCoder;

namespace PokerWaitList
{
    /// <summary>QR module matrices, made by the QRCoder package.</summary>
    public static class QrCode
    {
        /// <summary>The square module matrix [row, col] of the text, without a quiet zone.</summary>
        public static bool[,] Encode(string text)
        {
            // QRCoder surrounds the code with a 4-module quiet zone; the caller adds its own.
            const int quiet = 4;
            var matrix = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
            int size = matrix.Count - quiet * 2;
            var modules = new bool[size, size];
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                    modules[row, col] = matrix[row + quiet][col + quiet];
            return modules;
        }
    }
}
