/*
 * Clamps a nullable integer value, which may itself be null.
 */
namespace PELTATIA
{
    public interface I_IntegerClamper
    {
        public long? Clamp(long? to_clamp);
    }
}
