/*
 * Holds an optional image, a maximum width and optional text for a parameter group's description.
 * Each visibility flag is true only when its value is non-null, so either part can be left out.
 */
using System.Windows.Media;
using driver_config_common.src;

namespace FenviNor.ViewModels
{
    public class ParameterGroupDescriptionViewModel
    {
        public ImageSource Source { get; }
        public bool ImageVisible => Source != null;

        public int MaxWidth { get; }

        public string DescriptionText { get; }

        public bool DescriptionTextVisible => DescriptionText != null;

        public ParameterGroupDescriptionViewModel(ImageSource img, int maxWidth, string descriptionText)
        {
            Source = img;
            MaxWidth = maxWidth;
            DescriptionText = descriptionText;
        }
    }
}
