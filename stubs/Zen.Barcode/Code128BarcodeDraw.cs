// Stand-in for Zen.Barcode, used so the project compiles and runs here. It holds only what
// wsCaixa calls: a Code 128 drawing. The encoding is handed to ZXing.Net, and the bars are
// drawn with System.Drawing.
using System.Collections.Generic;
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace Zen.Barcode
{
    /// <summary>
    /// Draws a bar code of one symbology.
    /// </summary>
    public abstract class BarcodeDraw
    {
        /// <summary>
        /// An image of the bars for text, maxBarHeight pixels tall, each module scale pixels
        /// wide, with no quiet zone and no human-readable text.
        /// </summary>
        public abstract Image Draw(string text, int maxBarHeight, int scale);
    }

    /// <summary>
    /// The modulo 103 check character of Code 128.
    /// </summary>
    public sealed class Code128Checksum
    {
        public static readonly Code128Checksum Instance = new Code128Checksum();

        private Code128Checksum()
        {
        }
    }

    public class Code128BarcodeDraw : BarcodeDraw
    {
        /// <summary>
        /// Code 128 always ends in its check character, which the ZXing writer adds.
        /// </summary>
        public Code128BarcodeDraw(Code128Checksum checksum)
        {
        }

        public override Image Draw(string text, int maxBarHeight, int scale)
        {
            Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 0 } };
            BitMatrix bars = new Code128Writer().encode(text, BarcodeFormat.CODE_128, 0, 1, hints);

            Bitmap image = new Bitmap(bars.Width * scale, maxBarHeight);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
                for (int x = 0; x < bars.Width; x++)
                {
                    if (bars[x, 0])
                    {
                        graphics.FillRectangle(Brushes.Black, x * scale, 0, scale, maxBarHeight);
                    }
                }
            }
            return image;
        }
    }
}
