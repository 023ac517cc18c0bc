/*
 * Groups the header, intensity and short-address view models of one channel into a single object.
 * A view binds to each part through these read-only properties; nothing here holds any other
 * state.
 */
using System.ComponentModel;

namespace FenviNor.ViewModels.RealTimeControls
{
    class SingleChannelRealTimeControlViewModel : IViewModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public HeaderViewModel HeaderVM { get; }
        public IntensityViewModel IntensityVM { get; }
        public ShortAddressViewModel ShortAddressVM { get; }

        public SingleChannelRealTimeControlViewModel(HeaderViewModel hdr, IntensityViewModel intensityViewModel, ShortAddressViewModel shortAddressViewModel)
        {
            HeaderVM = hdr;
            IntensityVM = intensityViewModel;
            ShortAddressVM = shortAddressViewModel;
        }
    }
}
