// Stand-in for Gma.QrCodeNet (QrCode.Net, not served): QrEncoder/QrCode/BitMatrix as SecurePullPrint.TemplatePrint calls them; the encoding is done by the served QRCoder.
using System.Collections;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H,
    }

    /// <summary>
    /// The dark (true) and light modules of a code, without quiet zone.
    /// </summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        public BitMatrix(bool[,] modules)
        {
            this.modules = modules;
        }

        public int Width => this.modules.GetLength(0);

        public int Height => this.modules.GetLength(1);

        public bool this[int i, int j] => this.modules[i, j];
    }

    public class QrCode
    {
        public QrCode(BitMatrix matrix)
        {
            this.Matrix = matrix;
        }

        public BitMatrix Matrix { get; }
    }

    public class QrEncoder
    {
        // QRCoder puts a quiet zone of 4 modules around its matrix.
        private const int QrCoderQuietZone = 4;

        public QrEncoder(ErrorCorrectionLevel errorCorrectionLevel)
        {
            this.ErrorCorrectionLevel = errorCorrectionLevel;
        }

        public ErrorCorrectionLevel ErrorCorrectionLevel { get; }

        public QrCode Encode(string content)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content, (QRCodeGenerator.ECCLevel)(int)this.ErrorCorrectionLevel))
            {
                var rows = data.ModuleMatrix;
                var size = rows.Count - 2 * QrCoderQuietZone;
                var modules = new bool[size, size];
                for (var y = 0; y < size; y++)
                {
                    BitArray row = rows[y + QrCoderQuietZone];
                    for (var x = 0; x < size; x++)
                    {
                        modules[x, y] = row[x + QrCoderQuietZone];
                    }
                }

                return new QrCode(new BitMatrix(modules));
            }
        }
    }
}
