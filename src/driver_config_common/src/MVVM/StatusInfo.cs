namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Status text paired with a colour name for display.
    /// </summary>
    public class StatusInfo
    {
        public StatusInfo(string text, string colour)
        {
            Text = text;
            Colour = colour;
        }

        public string Text { get; set; }
        public string Colour { get; set; }
    }
}
