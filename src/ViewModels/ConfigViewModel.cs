/*
 * Raises PropertyChanged so WPF bindings refresh. When OnPropertyChanged is called with no
 * argument from a setter, CallerMemberName supplies that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PrinterManager.ViewModels
{
    public class ConfigViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
