/*
 * Converts a System.Drawing bitmap into a frozen WPF BitmapImage. It encodes the bitmap as BMP
 * into memory and then decodes it at a width of 500 pixels.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace FenviNor.Visualization.Histograms
{
    class BitmapConverter : IBitmapConverter
    {
        public BitmapImage Convert(System.Drawing.Bitmap input)
        {
            BitmapImage bitmapImage = new BitmapImage();

            using (var ms = new MemoryStream())
            {
                input.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the MemoryStream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so WPF scales the height to keep the aspect ratio.
                bitmapImage.DecodePixelWidth = 500;
                bitmapImage.EndInit();
                // Freezing makes the image read-only, so it can be used on threads other than the
                // one that built it.
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }
    }
}
