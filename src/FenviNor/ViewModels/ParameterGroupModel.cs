/*
 * Describes one parameter group for the view: its name, row count, parameter-to-control tuples, an
 * optional description, tooltip text and an info command, all fixed at construction. Equality and
 * hashing use only name, row count and the controls list. The class raises PropertyChanged through
 * a null-safe helper.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NLog;
using FenviNor.ViewModels.Controls;
using PropertyChanged;


namespace FenviNor.ViewModels
{
    public class ParameterGroupModel : IParameterGroupModel, INotifyPropertyChanged
    {
        private readonly string name;
        /// <summary>
        /// Each row is 24 units high, so a group with 3 rows gets a grid height of 72.
        /// </summary>
        public int GridHeight => (int)RowCount * 24;
        public string Name => name;

        public readonly uint RowCount;

        /// <summary>
        /// Each tuple is parameter id, control model and table index; the constructor stores the
        /// passed-in list itself rather than a copy.
        /// </summary>
        private readonly List<(string, IControlModel, uint)> controls;
        public List<(string, IControlModel, uint)> Controls => controls;
        /// <summary>
        /// Several tuples can share one control model; Distinct returns each model once for
        /// binding.
        /// </summary>
        public List<IControlModel> ControlsList => 
            controls.Select(args => args.Item2).Distinct().ToList();

        public ParameterGroupDescriptionViewModel ParameterGroupDescription { get; }
        public bool ParameterGroupDescriptionVisible => ParameterGroupDescription != null;

        public ParameterGroupModel(string groupname, uint rowcount, List<(string parameter_id, IControlModel control_model, uint table_index)> controlModels, ParameterGroupDescriptionViewModel imageVM, string tool_tip, System.Windows.Input.ICommand open_info_window)
        {
            name = groupname;
            RowCount = rowcount;
            controls = controlModels;
            ParameterGroupDescription = imageVM;
            ToolTipInfoText = tool_tip;
            InfoButtonPressed = open_info_window;
        }

        /// <summary>
        /// Text to be shown in the tooltip window.
        /// </summary>
        public string ToolTipInfoText { get; }

        public System.Windows.Input.ICommand InfoButtonPressed { get; }

        /// <summary>
        /// Only properties that are defined in the constructor are considered 
        /// when comparing object equality
        /// </summary>
        public override bool Equals(object obj)
        {
            var matchWith = obj as ParameterGroupModel;

            // Controls is compared by reference, so two groups built from separate lists with
            // equal contents are not equal.
            return matchWith !=null &&
                   Name == matchWith.Name &&
                   RowCount == matchWith.RowCount &&
                   Controls == matchWith.Controls;
        }

        public override int GetHashCode()
        {
            // Controls is left out of the hash; groups that are equal still share name and row
            // count, so the hash stays consistent with Equals.
            var hashCode = -354403257;
            hashCode = hashCode + Name.GetHashCode();
            hashCode = hashCode + RowCount.GetHashCode();
            return hashCode;
        }


        protected static Logger logger = LogManager.GetCurrentClassLogger();


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, eventArgs);
        }
    }
}
