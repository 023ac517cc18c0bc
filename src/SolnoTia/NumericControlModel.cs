/*
 * A numeric parameter control whose displayed value is read from and written to the shared
 * AppModel store by Id, passed through a ParameterConverter chosen in Init. When the Boolean
 * control that the group returns for this Id exists and the stored raw value equals its
 * OverrideValue, reads return that control's cache and the control reports itself disabled. Writes
 * are converted, clamped against min and max entries looked up in the store, and then the whole
 * group refreshes. Init must run before any other member, since it sets _json, _group and
 * _converter.
 */
#pragma warning disable CS0436
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolnoTia
{
    public class NumericControlModel : ControlModel
    {
        /// <summary>
        /// Maps between stored integers and view-model doubles; Init sets it to a plain
        /// ParameterConverter when the json names no converter.
        /// </summary>
        protected ParameterConverter _converter;

        public new double Value
        {
            get
            {
                ushort value = AppModel.GetInstance().GetUInt16Value(Id, true);

                // if overridden, all value requests & updates will refer to the cache
                BooleanControlModel overrideControl = _group.FindBooleanControl(Id);
                if (overrideControl != null && value == overrideControl.OverrideValue)
                    return _converter.ModelToVM(overrideControl.Cache);

                return _converter.ModelToVM(value);
            }
            set
            {
                // Comparing against the getter means an overridden control is compared with its
                // cached value, and an equal write stores nothing and raises no notification.
                if (Value == value)
                    return;

                AppModel app = AppModel.GetInstance();
                // The view value is converted to model units before clamping, so the min and max
                // bounds apply to stored units rather than displayed ones.
                int outAsInt = Clamp(_converter.VMToModel(value));

                app.SetValue(Id, outAsInt, true);

                // convert to device value & proceed as if simple setter
                _group.UpdateControls();
                this.OnPropertyChanged("Value");                
            }
        }

        // returns converted clamped value
        public int Clamp(int _value)
        {
            AppModel app = AppModel.GetInstance();

            // With allowZero set, zero skips the lower bound: if the min entry holds 10, an input
            // of 0 stays 0, while without allowZero it becomes 10.
            if (_value == 0 && _json.allowZero != null && _json.allowZero.Value == true)
                return 0;
            
            // set min if underflow
            if (_json.min != null && _value < app.GetValue(_json.min.Value))
                _value = app.GetValue(_json.min.Value);

            // min and max hold store ids whose current values are the bounds; max is checked last,
            // so if min exceeds max the result is max.
            if (_json.max != null && _value > app.GetValue(_json.max.Value))
                _value = app.GetValue(_json.max.Value);

            return _value;
        }

        public override void Update()
        {
            AppModel app = AppModel.GetInstance();
            ushort value = app.GetUInt16Value(Id, true);

            // don't clamp overridden controls
            BooleanControlModel overrideControl = _group.FindBooleanControl(Id);
            // An overridden control keeps its override value unclamped, and a clamped value is
            // written back only when clamping changed it.
            if (overrideControl == null || value != overrideControl.OverrideValue)
            {            
                int clampedValue = Clamp(value);
                if (clampedValue != value)
                    app.SetValue(Id, clampedValue, true);
            }

            AppModel.DEBUG(string.Format("Update() id: {0} - IsEnabled: {1}", Id, IsEnabled));

            this.OnPropertyChanged("Value");
            this.OnPropertyChanged("IsEnabled");
        }

        public override bool IsEnabled
        {
            get
            {
                ushort value = AppModel.GetInstance().GetUInt16Value(Id, true);

                BooleanControlModel overrideControl = _group.FindBooleanControl(Id);
                if (overrideControl != null && value == overrideControl.OverrideValue)
                    return false;

                // Outside an override, the control is enabled only when its flag is set and it is
                // not read-only.
                return _isEnabled && !ReadOnly;
            }
        }

        public void EnableChildren()
        {
            AppModel.DEBUG("EnableChildren id: " + Id); 

            if (_json.children != null)
            {
                bool childEnable = true;
                // Children are enabled only when the converted value is exactly 1; any other value
                // disables them.
                if (Value == 1)
                    childEnable = true;
                else
                    childEnable = false;

                foreach (dynamic controlId in _json.children)
                {
                    List<ControlModel> children = _group.FindControls(controlId.Value);
                    foreach (ControlModel child in children)
                    {
                        // Disabled Boolean children are unchecked first; the exact type test skips
                        // subclasses of BooleanControlModel.
                        if (!childEnable && child.GetType() == typeof(BooleanControlModel)) { 
                            BooleanControlModel bcm = (BooleanControlModel)child;
                            if (bcm.IsChecked)
                                bcm.IsChecked = false;
                        }

                        child.IsEnabled = childEnable;                    
                    }
                }
            }        
        }

        public override void Init(dynamic json, ParameterGroupModel group)
        {
            _json = json;
            _group = group;

            if (json.converter != null)
            {
                string converter = json.converter.Value;
                switch (converter)
                {
                    case "AddOne":
                        _converter = new AddOne();
                        break;
                    case "MiredToKelvin":
                        _converter = new MiredToKelvin();
                        break;
                    case "RawToLumen":
                        _converter = new RawToLumen();
                        break;
                    case "LightLevelToPercentage":
                        _converter = new LightLevelToPercentage();
                        break;
                    default:
                        // An unrecognised converter name fails Init instead of falling back to the
                        // plain converter.
                        throw new Exception("Converter not found: " + converter);
                }
            }
            else
            {
                _converter = new ParameterConverter();
            }
        }
    }
}
