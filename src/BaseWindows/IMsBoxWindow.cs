using System.Threading.Tasks;
using Avalonia.Controls;

namespace PelreRel.BaseWindows
{
    /// <summary>
    /// A message box whose result (the button the user chose) can be awaited; the task completes
    /// when the window closes.
    /// </summary>
    public interface IMsBoxWindow<T>
    {
        Task<T> Show();

        Task<T> ShowDialog(Window ownerWindow);
    }
}
