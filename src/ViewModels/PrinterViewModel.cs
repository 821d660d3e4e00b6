/*
 * Notifies WPF bindings through PropertyChanged. OnPropertyChanged, called from a setter with no
 * argument, gets that setter's property name through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PrinterManager.ViewModels
{
    public class PrinterViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
