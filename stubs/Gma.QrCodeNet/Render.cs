// Stand-in for Gma.QrCodeNet's WPF renderers (QrCode.Net, not served): draws a BitMatrix into a WriteableBitmap or a DrawingBrush.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules
    {
        Zero = 0,
        Two = 2,
        Four = 4,
    }

    /// <summary>
    /// A code drawn in a fixed width, quiet zone included; each module gets the whole pixels that fit.
    /// </summary>
    public class FixedCodeSize
    {
        public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZoneModules)
        {
            this.QrCodeWidth = qrCodeWidth;
            this.QuietZoneModules = quietZoneModules;
        }

        public int QrCodeWidth { get; }

        public QuietZoneModules QuietZoneModules { get; }

        internal int ModuleSize(BitMatrix matrix) => Math.Max(1, this.QrCodeWidth / (matrix.Width + 2 * (int)this.QuietZoneModules));

        internal int Offset(BitMatrix matrix) => (this.QrCodeWidth - this.ModuleSize(matrix) * matrix.Width) / 2;
    }

    public class WriteableBitmapRenderer
    {
        private readonly FixedCodeSize size;

        /// <summary>
        /// Colors are fixed to black on white in this stub, while the real WriteableBitmapRenderer
        /// takes dark and light colors in its constructor.
        /// </summary>
        public WriteableBitmapRenderer(FixedCodeSize size)
        {
            this.size = size;
        }

        /// <summary>
        /// Fills the bitmap (Pbgra32) white and draws the dark modules black.
        /// </summary>
        public void Draw(WriteableBitmap bitmap, BitMatrix matrix)
        {
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var pixels = new int[width * height];
            var moduleSize = this.size.ModuleSize(matrix);
            var offset = this.size.Offset(matrix);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    int mx = (x - offset) / moduleSize, my = (y - offset) / moduleSize;
                    var dark = x >= offset && y >= offset && mx < matrix.Width && my < matrix.Height && matrix[mx, my];
                    pixels[y * width + x] = dark ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
                }
            }

            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        }
    }

    public class DrawingBrushRenderer
    {
        private readonly FixedCodeSize size;

        /// <summary>
        /// The brushes are fixed to black on white in this stub, while the real
        /// DrawingBrushRenderer takes dark and light brushes in its constructor.
        /// </summary>
        public DrawingBrushRenderer(FixedCodeSize size)
        {
            this.size = size;
        }

        public DrawingBrush DrawBrush(BitMatrix matrix)
        {
            var moduleSize = this.size.ModuleSize(matrix);
            var offset = this.size.Offset(matrix);
            var dark = new GeometryGroup();
            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        dark.Children.Add(new RectangleGeometry(new Rect(offset + x * moduleSize, offset + y * moduleSize, moduleSize, moduleSize)));
                    }
                }
            }

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, this.size.QrCodeWidth, this.size.QrCodeWidth))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));
            return new DrawingBrush(drawing);
        }
    }
}
