using System.ComponentModel;

namespace Draberia.Common
{
    /// <summary>
    /// Base for view models and bindable data: raises PropertyChanged for the named property.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
