/*
 * Wraps one control's JSON description for the main window, reading Id, Label, ReadOnly, ToolTip
 * and the X/Y position from the dynamic _json on each access rather than caching them. Init and
 * Update are empty virtual hooks, and nothing here assigns _json, so the JSON-backed properties
 * only work once a derived class sets it. IsEnabled combines the JSON read-only flag with a
 * settable flag and raises PropertyChanged when that flag changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json;
using System.Dynamic;

namespace SolnoTia
{
    // Control Model: Model for adding controls to main window
    public class ControlModel : INotifyPropertyChanged
    {
        #region Variables
        // JSON-derived variables
        protected dynamic _json;
        public string Id { get { return _json.id.Value; } }
        /// <summary>
        /// A missing "readonly" key yields false, so controls are editable by default.
        /// </summary>
        public bool ReadOnly { get { if (_json["readonly"] != null) { return _json["readonly"].Value; } else { return false; } } }

        // GUI variables
        protected ParameterGroupModel _group;
        protected bool _isEnabled;

        // Label, tooltip, coordinates
        public string Label { get { return _json.label.Value; } }
        public string ToolTip 
        { 
            get 
            { 
                if (_json.tooltip != null)
                {
                    // The tooltip value is used as a key into the language dictionary, not as the
                    // displayed text; a key the dictionary lacks makes the indexer throw.
                    return (AppModel.GetInstance().Lang as IDictionary<String,Object>)[_json.tooltip.Value]; 
                }
                else
                {
                    // There is no empty fallback, so callers must expect an exception when the
                    // JSON has no tooltip.
                    throw new Exception("Tooltip not available!");
                }
            } 
        }
        /// <summary>
        /// Position is given in grid units of 24 pixels each, so position [3, 2] gives X 72 and Y
        /// 48.
        /// </summary>
        public int X { get { return (int)_json.position[0].Value * 24; } }
        public int Y { get { return (int)_json.position[1].Value * 24; } }
        #endregion Variables


        public ControlModel()
        {
            _isEnabled = true;
        }

        #region Event handlers

        // Handles property changed functions
        public event PropertyChangedEventHandler PropertyChanged;

        // Event handler for property changed events
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Event handlers


        #region Functions

        // Init json data and display name
        public virtual void Init(dynamic _json, ParameterGroupModel _group)
        {
        }

        // Update data
        public virtual void Update()
        {
        }
        #endregion Functions


        #region Properties
        public virtual bool IsEnabled 
        {   
            get
            {
                // ReadOnly takes precedence, so a read-only control reads false even after
                // IsEnabled is set to true.
                if (ReadOnly)
                {
                    return false;
                }
                else
                {
                    return _isEnabled;
                }        
            }
            set
            {
                // Returning early on an unchanged value means PropertyChanged is raised only on a
                // real change.
                if (_isEnabled == value)
                    return;
                _isEnabled = value;

                OnPropertyChanged("IsEnabled");
            }
        }

        #endregion Properties
    }
}
