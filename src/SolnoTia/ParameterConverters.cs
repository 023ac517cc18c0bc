using System;

namespace SolnoTia
{
  class MiredToKelvin : ParameterConverter
  {
    public override double ModelToVM(int inValue)
    {
      // Zero or negative mired has no kelvin value, so int.MaxValue is shown instead; 250 mired
      // gives 4000 K.
      return inValue > 0 ? (LimitResolution(1000000.0 / (double)inValue)) : 2147483647;
    }

    public override int VMToModel(double inValue)
    {
      return inValue > 0.0 ? (int)(1000000.0 / inValue) : 2147483647;
    }
  };

  class RawToLumen : ParameterConverter
  {
    public override double ModelToVM(int inValue)
    {
      return LimitResolution((double)inValue / 2.0);
    }

    public override int VMToModel(double inValue)
    {
      return (int)(inValue * 2.0);
    }
  };

  class LightLevelToPercentage : ParameterConverter
  {
    public override double ModelToVM(int inValue)
    {
      if (AppModel.GetInstance().GetBoolValue("linearDimmingCurve", false))
      {
        return LimitResolution(inValue / 2.54);
      }

      if (0 == inValue)
        return 0;

      // Maps 1 to 0.1% and 254 to 100%, a logarithmic curve over three decades.
      return LimitResolution(Math.Pow(10, ((inValue - 1) * 3.0 / 253.0) - 1));
    }

    public override int VMToModel(double inValue)
    {
      if (AppModel.GetInstance().GetBoolValue("linearDimmingCurve", false))
      {
        return (int)(inValue * 2.54);
      }

      if (0 == inValue)
        return 0;

      // Inverse of the logarithmic curve, rounded up because the shown value is cut down to two
      // decimals.
      return (int)Math.Ceiling((Math.Log10(inValue) + 1) * 253.0 / 3.0 + 1);
    }
  };

  /// <summary>
  /// Display is one higher than the stored value; VMToModel subtracts it back.
  /// </summary>
  class AddOne : ParameterConverter
  {
    public override double ModelToVM(int inValue)
    {
      return inValue + 1.0;
    }

    public override int VMToModel(double inValue)
    {
      return (int)inValue - 1;
    }
  };
}
