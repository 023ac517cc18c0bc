/*
 * Turns a System.Drawing bitmap into a WPF BitmapImage.
 */
using System.Windows.Media.Imaging;

namespace FenviNor.Visualization.Histograms
{
    internal interface IBitmapConverter
    {
        BitmapImage Convert(System.Drawing.Bitmap input);
    }
}
