/*
 * Binds a checkbox-style control to a value in the shared AppModel, keyed by Id. If the group has
 * numeric controls with the same Id, checking writes OverrideValue after saving the current number
 * in Cache, and unchecking writes Cache back. Otherwise it reads and writes a plain bool. Each
 * change updates the children listed in the JSON, refreshes the group and raises IsChecked. Init
 * must run first, because the properties read _json and _group.
 */
namespace SolnoTia
{
    public class BooleanControlModel : ControlModel
    {
        /// <summary>
        /// Number to restore on uncheck in override mode; Init seeds it with DefaultValue.
        /// </summary>
        int _cache;
        public int Cache
        {
            get { return _cache; }
            set
            {
                // Returns early so PropertyChanged fires only on a real change.
                if (_cache == value) { return; }
                else
                {
                    _cache = value;
                    OnPropertyChanged("Cache");
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                var appModel = AppModel.GetInstance();

                // In override mode, checked means the stored number equals OverrideValue. For
                // example, stored 5 with OverrideValue 5 reads as true.
                if (IsOverrideControl())
                {
                    var overrideValue = appModel.GetUInt16Value(Id, true);
                    if (overrideValue == OverrideValue) { return true; }
                    else { return false; }

                }
                else { return appModel.GetBoolValue(Id, true); }
            }

            set
            {
                // Without this early return, checking an already checked control would overwrite
                // Cache with OverrideValue and lose the number to restore.
                if (IsChecked == value) { return; }
                else
                {
                    var appModel = AppModel.GetInstance();
                    if (IsOverrideControl())
                    {
                        if (value == true)
                        {
                            // Saves the number before it is overwritten, so unchecking can put it
                            // back.
                            Cache = appModel.GetUInt16Value(Id, true);
                            appModel.SetValue(Id, OverrideValue, true);

                        }
                        else
                        {
                            appModel.SetValue(Id, Cache, true);
                        }
                    }
                    else
                    {
                        appModel.SetValue(Id, value, true);
                    }

                    // Runs after the store is written, because EnableChildren reads IsChecked
                    // again.
                    EnableChildren();
                    _group.UpdateControls();

                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public bool IsOverrideControl()
        {
            var controls = _group.FindNumericControls(Id);
            if (controls.Count > 0) { return true; }
            else { return false; }

        }

        public string ShortLabel
        {
            get {
                if (_json.shortLabel != null)
                {
                    return _json.shortLabel.Value;
                }
                return null;
            }
        }

        public override void Update()
        {
            AppModel.DEBUG(string.Format("Update() id: {0} - isEnabled: {1}", Id, IsEnabled));

            OnPropertyChanged("IsChecked");
            OnPropertyChanged("IsEnabled");
        }

        public bool Reverse
        {
            get
            {
                if (_json.reverse != null) { return _json.reverse.Value; }
                return false;
            }
        }

        public override bool IsEnabled
        {
            get { return _isEnabled; }
        }

        public void EnableChildren()
        {
            AppModel.DEBUG("EnableChildren id: " + Id);

            if (_json.children != null)
            {
                // ^ binds tighter than &&, so this is (IsChecked XOR Reverse) && IsEnabled. For
                // example, unchecked with Reverse true gives enabled children only if this control
                // is enabled.
                bool isEnabled = IsChecked ^ Reverse && IsEnabled;

                foreach (var id in _json.children)
                {
                    foreach (ControlModel control in _group.FindControls(id.Value))
                    {
                        // The exact type check skips subclasses. Unchecking a child runs its
                        // setter, which cascades to that child's own children.
                        if ((isEnabled == false) && (control.GetType() == typeof(BooleanControlModel)))
                        {
                            var checkbox = (BooleanControlModel)control;
                            if (checkbox.IsChecked)
                            {
                                checkbox.IsChecked = false;
                            }
                        }
                        control.IsEnabled = isEnabled;
                    }
                }
            }
        }

        public int DefaultValue
        {
            get
            {
                var appModel = AppModel.GetInstance();

                if (_json.defaultValue != null)
                {
                    // The JSON value is a key resolved through the model, not the number itself;
                    // without it the default is 0.
                    return appModel.GetUInt16Value(_json.defaultValue.Value);
                }
                return 0;
            }
        }

        public int OverrideValue
        {
            get
            {
                var appModel = AppModel.GetInstance();

                // Requires overrideValue in the JSON, since it is read without a null check.
                return appModel.GetUInt16Value(_json.overrideValue.Value);
            }
        }

        public override void Init(dynamic json, ParameterGroupModel group)
        {
            _json = json;
            _group = group;

            // Uncheck before any check restores the default.
            Cache = DefaultValue;
        }
    }
}
