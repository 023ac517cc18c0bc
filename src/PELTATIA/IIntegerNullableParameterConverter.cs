/*
 * Converts between a stored integer and a nullable view-model value.
 */
namespace PELTATIA
{
    public interface IIntegerNullableParameterConverter
    {
        public long? ModelToVM(long internalValue);

        public long VMToModel(long? vmValue);
    }
}
