/*
 * Holds a proposed short address for a device and accepts only values 1 to 64. Its commands hand
 * the current value to the set callback or call the remove callback; the view model itself keeps
 * no other state.
 */
using driver_config_common.src.MVVM;
using PropertyChanged;
using System;
using System.ComponentModel;

namespace FenviNor.ViewModels.RealTimeControls
{
    class ShortAddressViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly Action<byte> set_short_address;
        private readonly Action remove_short_address;

        private byte _new_short_address;

        public ShortAddressViewModel(byte new_short_address, Action<byte> set_short_address, Action remove_short_address)
        {
            // This goes through the setter, so a starting value outside 1 to 64 leaves the field
            // at its default of 0.
            NewShortAddress = new_short_address;
            this.set_short_address = set_short_address;
            this.remove_short_address = remove_short_address;
        }


        [AlsoNotifyFor(nameof(SetShortAddress))]
        public byte NewShortAddress
        {
            get => _new_short_address;

            set
            {
                if (_new_short_address != value)
                {
                    // Out-of-range values are ignored silently and the previous address remains,
                    // so setting 0 or 70 changes nothing.
                    if (1 <= value && value <= 64)
                    {
                        _new_short_address = value;
                    }
                }
            }
        }

        /// <summary>
        /// The lambda reads NewShortAddress when the command runs, not when the command is created.
        /// </summary>
        public System.Windows.Input.ICommand SetShortAddress => new DelegateCommand(() => set_short_address(NewShortAddress));

        public System.Windows.Input.ICommand RemoveShortAddress => new DelegateCommand(remove_short_address);
    }
}
