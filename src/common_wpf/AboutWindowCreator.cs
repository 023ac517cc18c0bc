/*
 * Builds a small, fixed-size about window that shows the program name and its assembly version,
 * centred on its owner. The creator keeps both values, so each call to Create returns a new
 * window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace common_wpf
{
    /// <summary>
    /// Creates the about window: the program's name and the version of its assembly.
    /// </summary>
    public class AboutWindowCreator
    {
        private readonly string appName;
        private readonly Assembly assembly;

        public AboutWindowCreator(string appName, Assembly assembly)
        {
            this.appName = appName;
            this.assembly = assembly;
        }

        public Window Create()
        {
            var text = new TextBlock
            {
                Text = appName + "\nVersion " + assembly.GetName().Version,
                Margin = new Thickness(20),
                TextAlignment = TextAlignment.Center
            };
            return new Window
            {
                Title = "About " + appName,
                Content = text,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
        }
    }
}
