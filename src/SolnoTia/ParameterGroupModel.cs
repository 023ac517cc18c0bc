/*
 * Turns one feature group's JSON into an observable list of control models, each initialised with
 * this group as its parent. It also looks those controls up by id. UpdateControls refreshes the
 * controls in two passes, so that enabling is settled for all of them before any value is read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SolnoTia
{
    /// <summary>
    /// One feature group of devices.json: its controls, built from the "controls" array (type
    /// "boolean" gives a checkbox, any other a numeric control), and its write script.
    /// </summary>
    public class ParameterGroupModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The raw dynamic JSON is kept so that WriteScript reads its "write" member each time
        /// rather than copying it at construction.
        /// </summary>
        private dynamic _json;

        public ObservableCollection<ControlModel> Controls { get; private set; }

        public dynamic WriteScript { get { return _json.write; } }

        public ParameterGroupModel(dynamic json)
        {
            _json = json;
            Controls = new ObservableCollection<ControlModel>();
            // A group without a "controls" member ends up with an empty collection.
            if (json.controls != null)
            {
                foreach (dynamic c in json.controls)
                {
                    ControlModel control;
                    // A control that has no type member also becomes a numeric control.
                    if (c.type != null && c.type.Value == "boolean")
                        control = new BooleanControlModel();
                    else
                        control = new NumericControlModel();
                    control.Init(c, this);
                    Controls.Add(control);
                }
            }
        }

        // Children are enabled from their parents' states first, then every control re-reads its value.
        public void UpdateControls()
        {
            foreach (ControlModel control in Controls)
            {
                if (control is BooleanControlModel)
                    ((BooleanControlModel)control).EnableChildren();
                else if (control is NumericControlModel)
                    ((NumericControlModel)control).EnableChildren();
            }
            // This pass runs only after every control has set its children's enabled state.
            foreach (ControlModel control in Controls)
            {
                control.Update();
            }
        }

        /// <summary>
        /// Several numeric controls may share an id, so all matches are returned in collection
        /// order, and an empty list when none match.
        /// </summary>
        public List<NumericControlModel> FindNumericControls(string id)
        {
            List<NumericControlModel> found = new List<NumericControlModel>();
            foreach (ControlModel control in Controls)
            {
                if (control is NumericControlModel && control.Id.Equals(id))
                    found.Add((NumericControlModel)control);
            }
            return found;
        }

        /// <summary>
        /// Returns the first matching boolean control only, or null when there is none.
        /// </summary>
        public BooleanControlModel FindBooleanControl(string id)
        {
            foreach (ControlModel control in Controls)
            {
                if (control is BooleanControlModel && control.Id.Equals(id))
                    return (BooleanControlModel)control;
            }
            return null;
        }

        /// <summary>
        /// Matches controls of any kind that have the given id.
        /// </summary>
        public List<ControlModel> FindControls(string id)
        {
            List<ControlModel> found = new List<ControlModel>();
            foreach (ControlModel control in Controls)
            {
                if (control.Id.Equals(id))
                    found.Add(control);
            }
            return found;
        }

        /// <summary>
        /// Never raised by this class.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
