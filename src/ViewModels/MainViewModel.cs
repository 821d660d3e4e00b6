/*
 * Implements INotifyPropertyChanged for binding. Calling OnPropertyChanged without an argument
 * inside a property setter passes that property's name through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PrinterManager.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
