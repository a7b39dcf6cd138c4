/*
 * A checkable setup requirement exposing a message, download and running flags, a command and
 * change notification.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace _Talteto.Setup.Core
{
    public interface IRequirement : INotifyPropertyChanged
    {
        bool CheckRequirement();
        string Message { get; }
        bool IsDownload { get; }
        bool IsRunning { get; }
        ICommand Command { get; }
    }
}
