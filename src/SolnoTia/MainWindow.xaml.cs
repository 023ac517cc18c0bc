/*
 * Binds the window to itself as data context and exposes the model from AppModel.GetInstance,
 * wrapping the model's handler methods as ICommand properties. Setting Model re-raises change
 * notices for every command so bindings fetch commands tied to the new model. Key and focus
 * handlers parse the light-level and colour text boxes, push values that parse to the model, and
 * restore the model's value when parsing fails. ParameterInfo is a small view item that looks up a
 * parameter id among the model's groups to build a display label and value string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolnoTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private AppModel _model;
        public AppModel Model
        {
            get { return _model; }
            set
            {
                // Assigning the same model again, including null over null, returns early so no
                // notifications are raised.
                if (object.Equals(_model, value))
                    return;
                _model = value;

                // Each command property builds its delegate from Model when read, so all of them
                // must be re-announced here. Without this, bindings would keep commands bound to
                // the previous model. Model itself is announced last.
                OnPropertyChanged("ScanDevicesCommand");
                OnPropertyChanged("IdentifyDeviceCommand");
                OnPropertyChanged("TestCommand");
                OnPropertyChanged("AutomaticModeCommand");
                OnPropertyChanged("SetShortAddress");
                OnPropertyChanged("RemoveShortAddress");
                OnPropertyChanged("LightLevelToPOL");
                OnPropertyChanged("LightLevelToSFL");
                OnPropertyChanged("CurrentColourToPOC");
                OnPropertyChanged("CurrentColourToSFC");
                OnPropertyChanged("ReadDeviceDataCommand");
                OnPropertyChanged("UploadCommand");
                OnPropertyChanged("SaveCommand");
                OnPropertyChanged("LoadCommand");
                OnPropertyChanged("Model");
            }
        }
        /// <summary>
        /// Only the Return key acts. The handler picks its branch by the sender text box's Name,
        /// and any other box is ignored.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                AppModel app = AppModel.GetInstance();
                TextBox txt = (TextBox)sender;
                if (txt.Name.Equals("directControlValue") == true)
                {
                    try
                    {
                        // Convert.ToByte throws on empty, non-numeric or out-of-range text, for
                        // example "300". The catch below then restores the model's current level.
                        byte val = Convert.ToByte(txt.Text);
                       
                            // A typed 255 is lowered to 254. The box text is refreshed from
                            // LightLevel before the new level is assigned, so it shows the level
                            // held before this entry.
                            if (val == 255)
                            {
                                val = 254;
                                txt.Text = "" + app.LightLevel;
                            }
                            app.LightLevel = val;
                    }
                    catch 
                    {
                        txt.Text = "" + app.LightLevel;
                    }
                }
                else if (txt.Name.Equals("directControlColourKelvins") == true)
                {
                    try
                    {
                        double val = Convert.ToDouble(txt.Text);
                        app.CurrentColourKelvins = val;
                    }
                    catch 
                    {
                        txt.Text = "" + app.CurrentColourKelvins;
                    }
                }

            } 
        }

        /// <summary>
        /// Each read creates a new DelegateCommand over the current Model's method, so Model must
        /// be set before bindings read these properties.
        /// </summary>
        public ICommand ScanDevicesCommand
        {
            get
            {
                return new DelegateCommand(Model.ScanDevicesButtonPressed);
            }
        }
        public ICommand IdentifyDeviceCommand
        {
            get
            {
                return new DelegateCommand(Model.IdentifyDeviceButtonPressed);
            }
        }
        public ICommand TestCommand
        {
            get
            {
                return new DelegateCommand(Model.TestButtonPressed);
            }
        }
        public ICommand AutomaticModeCommand
        {
            get
            {
                return new DelegateCommand(Model.AutomaticModeButtonPressed);
            }
        }
        public ICommand SetShortAddress
        {
            get
            {
                return new DelegateCommand(Model.SetShortAddressButtonPressed);
            }
        }
        public ICommand RemoveShortAddress
        {
            get
            {
                return new DelegateCommand(Model.RemoveShortAddressButtonPressed);
            }
        }
        public ICommand LightLevelToPOL
        {
            get
            {
                return new DelegateCommand(Model.LightLevelToPOL);
            }
        }
        public ICommand LightLevelToSFL
        {
            get
            {
                return new DelegateCommand(Model.LightLevelToSFL);
            }
        }
        public ICommand CurrentColourToPOC
        {
            get
            {
                return new DelegateCommand(Model.CurrentColourToPOC);
            }
        }
        public ICommand CurrentColourToSFC
        {
            get
            {
                return new DelegateCommand(Model.CurrentColourToSFC);
            }
        }
        public ICommand ReadDeviceDataCommand
        {
            get
            {
                return new DelegateCommand(Model.ReadDeviceDataButtonPressed);
            }
        }
        public ICommand UploadCommand
        {
            get
            {
                return new DelegateCommand(Model.UploadButtonPressed);
            }
        }
        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommand(Model.SaveButtonPressed);
            }
        }
        public ICommand LoadCommand
        {
            get
            {
                return new DelegateCommand(Model.LoadButtonPressed);
            }
        }
        /// <summary>
        /// InitializeComponent runs first so StatusBox exists before the log handler can call it.
        /// DataContext is set last, after Model is assigned, so the first binding pass sees a
        /// model.
        /// </summary>
        public MainWindow()
        {    
            InitializeComponent();

            Model = AppModel.GetInstance();
            Model.StatusLog.CollectionChanged += new NotifyCollectionChangedEventHandler(StatusBoxChanged);
            this.DataContext = this;
        }
        /// <summary>
        /// Runs on every log collection change, removals included, keeping the newest status line
        /// in view.
        /// </summary>
        private void StatusBoxChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            StatusBox.ScrollToEnd();
        }
        /// <summary>
        /// Slider drag events are forwarded with null sender and args, so the model handlers
        /// receive no event data.
        /// </summary>
        private void LightLevelDragStarted(object sender, RoutedEventArgs e)
        {
            Model.LightLevelDragStarted(null, null);
        }
        private void LightLevelDragCompleted(object sender, RoutedEventArgs e)
        {
            Model.LightLevelDragCompleted(null, null);
        }
        private void CurrentColourDragStarted(object sender, RoutedEventArgs e)
        {
            Model.CurrentColourDragStarted(null, null);
        }
        private void CurrentColourDragCompleted(object sender, RoutedEventArgs e)
        {
            Model.CurrentColourDragCompleted(null, null);
        }
        /// <summary>
        /// On focus loss only the light-level box is checked. A parsed value other than 255 is not
        /// applied here; only the Return key applies it. A typed 255 sets both the model and the
        /// text to 254, and unparsable text is reset to the model's level.
        /// </summary>
        private void OnLostFocusHandler(object sender, RoutedEventArgs e)
        {
            AppModel app = AppModel.GetInstance();
            TextBox txt = (TextBox)sender;
            if (txt.Name.Equals("directControlValue") == true)
            {
                try
                {
                    byte val = Convert.ToByte(txt.Text);

                        if (val == 255)
                        {
                            val = app.LightLevel = 254;
                            txt.Text = "" + app.LightLevel;
                        }
                }
                catch
                {
                    txt.Text = "" + app.LightLevel;
                }
            }
        }

        // Create the OnPropertyChanged method to raise the event
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// Holds only a parameter id and reads everything from the model on each get, so Label and
    /// Value always reflect current model state.
    /// </summary>
    public class ParameterInfo : INotifyPropertyChanged
    {
        private string _id;
        
        public string Label
        {
            get
            {
                // The label comes from the first numeric control that is not ReadOnly. If every
                // numeric control is read-only, null is returned and the boolean control is not
                // consulted.
                ParameterGroupModel group = AppModel.GetInstance().FindGroupForId(_id);
                List<NumericControlModel> numCtrls = group.FindNumericControls(_id);
                BooleanControlModel boolCtrl = group.FindBooleanControl(_id); 

                if (numCtrls.Count > 0)
                {
                    foreach (NumericControlModel ctrl in numCtrls)
                    {
                        if (ctrl.ReadOnly == false)
                            return ctrl.Label;
                    }
                }
                else if (boolCtrl != null)
                    return boolCtrl.Label;

                return null;
            }
        }

        public string Value
        {
            get
            {
                AppModel app = AppModel.GetInstance();
                ParameterGroupModel group = app.FindGroupForId(_id);
                List<NumericControlModel> numCtrls = group.FindNumericControls(_id);
                BooleanControlModel boolCtrl = group.FindBooleanControl(_id);

                if (numCtrls.Count > 0)
                {
                    // The stored 16-bit value is compared with the boolean control's
                    // OverrideValue. For example, if OverrideValue is 255 and the stored value is
                    // 255, the boolean's ShortLabel is shown instead of the number. Otherwise the
                    // first numeric control's Value is shown.
                    int val = app.GetUInt16Value(_id, true);
                    if (boolCtrl != null && val == boolCtrl.OverrideValue)
                    {
                        return boolCtrl.ShortLabel;
                    }
                    else
                        return "" + numCtrls[0].Value;
                }
                else if (boolCtrl != null)
                {
                    // Ids with only a boolean control show "TRUE" or "FALSE".
                    if (app.GetBoolValue(_id, true) == true)
                        return "TRUE";
                    else
                        return "FALSE";
                }

                // Shown when the group has neither a numeric nor a boolean control for this id.
                return "---";
            }
        }

        /// <summary>
        /// Only Value is re-announced; Label is not, so label changes are not pushed to bindings.
        /// </summary>
        public void Update()
        {
            OnPropertyChanged("Value");
        }

        public ParameterInfo(string id)
        {
            _id = id;
        }

        // Create the OnPropertyChanged method to raise the event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Uses the same local-copy pattern as the window's notifier, guarding against a subscriber
        /// leaving between the check and the call.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
