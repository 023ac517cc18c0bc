/*
 * Creates a bitmap from a relative URI and freezes it, which makes it read-only and shareable
 * across threads.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenviNor {
    public class GroupImageLoader {
        public ImageSource LoadImage(string path) {
            var bitmap = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            bitmap.Freeze();
            return bitmap;

        }
    }
}
