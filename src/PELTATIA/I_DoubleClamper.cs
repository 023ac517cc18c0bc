/*
 * Maps a double to its clamped double value.
 */
namespace PELTATIA
{
    public interface I_DoubleClamper
    {
        public double Clamp(double to_clamp);
    }
}
