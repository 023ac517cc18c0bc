using System;
using System.Windows;
using System.Windows.Controls;

namespace SolnoTia
{
  /// <summary>
  /// Interaction logic for GroupParameterView.xaml
  /// </summary>
  public partial class GroupParameterView : UserControl
  {
    public GroupParameterView()
    {
      InitializeComponent();
    }
  }

  /// <summary>
  /// This class holds the conversion functions between internal parameter values and their UI representation.
  /// </summary>
  public class ParameterConverter
  {
    /// <summary>
    /// Base conversion passes the stored integer through unchanged; subclasses override it for
    /// scaled units.
    /// </summary>
    public virtual double ModelToVM(int inValue)
    {
      return (double)inValue;
    }

    public double LimitResolution(double inValue)
    {
      // Truncates toward zero to two decimals, so 3.14159 becomes 3.14 and -1.239 becomes -1.23.
      return (double)((Int64)(inValue * 100.0)) / 100.0;
    }

    public virtual int VMToModel(double inValue)
    {
      return (int)inValue;
    }

    /// <summary>
    /// Truncates the converted value, so 2.99 shows as 2.
    /// </summary>
    public virtual int ModelToVMInteger(int inValue)
    {
      return (int)ModelToVM(inValue);
    }
  };
}
