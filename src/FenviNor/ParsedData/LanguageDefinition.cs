/*
 * Holds the default tooltip texts as public, mutable string fields, each initialised inline, so a
 * new instance already carries every text. Nothing here checks or formats the values.
 */
namespace FenviNor.ParsedData
{
    /// <summary>
    /// The texts of the parameter tooltips. A parameter's Tooltip in features.json names one of
    /// these fields.
    /// </summary>
    public class LanguageDefinition
    {
        public string TooltipDriverMode = "How the channels are addressed: 0 each channel on its own address, 1 both channels on one address.";
        public string TooltipMaxLevel = "Highest light level the driver dims up to (1..254).";
        public string TooltipMinLevel = "Lowest light level the driver dims down to; never above the maximum level.";
        /// <summary>
        /// The 0 and 255 cases in this text and the next are only wording; this class enforces
        /// neither.
        /// </summary>
        public string TooltipPowerOnLevel = "Light level after power-up; 0 switches the output off, 255 keeps the last level.";
        public string TooltipSystemFailureLevel = "Light level when the DALI bus fails; 0 switches the output off, 255 keeps the level.";
        public string TooltipOutputCurrent = "LED output current in mA.";
        /// <summary>
        /// Text only: the 100 ms step is described here, not applied.
        /// </summary>
        public string TooltipSoftStartTime = "Time the output takes to reach its level after power-up, in steps of 100 ms.";
        public string TooltipThermalDerating = "Reduces the output when the driver gets too hot.";
        public string TooltipDeratingLevel = "Light level the output is reduced to while derating.";
        public string TooltipConstantLumen = "Raises the output current over the LED's lifetime to keep its light output.";
        public string TooltipDimmingCurve = "0 logarithmic (DALI) dimming curve, 1 linear dimming curve.";
        public string TooltipDipSwitchTable = "Takes the output current from the table row the dip switches select.";
        public string TooltipDipSwitchCurrents = "Output current in mA for each position of the dip switches.";
    }
}
