/*
 * Converts integer values between model and view-model form, as integers or doubles.
 */
namespace PELTATIA
{
    public interface IIntegerParameterConverter
    {
        public long ModelToVM(long inValue);

        public long VMToModel(long inValue);
    }

    public interface IDoubleParameterConverter
    {
        public double ModelToVMDouble(long inValue);

        public long VMToModelLong(double inValue);
    }
}
