using System.ComponentModel;

namespace FENSAVEX.ViewModels.Base
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bindings of the views.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
