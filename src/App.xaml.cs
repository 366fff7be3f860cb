/*
 * Tints images toward red and reads a startup switch. ColorImage copies a BitmapImage into a
 * WriteableBitmap, scales down green and blue in each nonzero 32-bit pixel in place, then
 * publishes the change; OnStartup sets ExtendedMode when "-xf" is passed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace FensaZa
{
    public partial class App : Application
    {
        public bool ExtendedMode { get; private set; }

        /// <summary>
        /// Returns null for a null image, otherwise the new bitmap.
        /// </summary>
        public unsafe ImageSource ColorImage(BitmapImage image)
        {
            ImageSource source = null;
            if (image != null)
            {
                WriteableBitmap wb = new WriteableBitmap(image);
                wb.Lock();
                Color color = new Color();
                uint* pbuff = (uint*)wb.BackBuffer;
                // Pixels are walked as one flat run of width times height 32-bit values, read as
                // alpha, red, green, blue from high byte to low.
                int p = wb.PixelWidth * wb.PixelHeight;
                for (int i = 0; i < p; ++i)
                {
                    uint trgb = *pbuff;
                    // All-zero pixels (transparent black) are left as they are.
                    if (trgb != 0)
                    {
                        color.A = (byte)((trgb & 0xFF000000) >> 24);
                        color.R = (byte)((trgb & 0x00FF0000) >> 16);
                        color.G = (byte)((trgb & 0x0000FF00) >> 8);
                        color.B = (byte)((trgb & 0x000000FF));
                        // Alpha and red stay; green 140 becomes 100 and blue 244 becomes 50,
                        // shifting the tint to red.
                        color.G = (byte)(color.G / 1.4f);
                        color.B = (byte)(color.B / 4.88f);
                        trgb = (((uint)color.A) << 24) + (((uint)color.R) << 16) + (((uint)color.G) << 8) + color.B;
                        *pbuff = trgb;
                    }
                    pbuff++;
                }
                source = wb;
                // The whole back buffer was rewritten, so all of it is copied to the front buffer.
                wb.AddDirtyRect(new Int32Rect(0, 0, wb.PixelWidth, wb.PixelHeight));
                wb.Unlock();
            }
            return source;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            foreach (string arg in e.Args)
            {
                // Case is ignored, so "-XF" also matches, and repeating it changes nothing.
                if (arg.ToLower() == "-xf")
                {
                    ExtendedMode = true;
                }
            }
        }
    }
}
