/*
 * Wraps a view window so callers can await which button was pressed. Each Show call subscribes to
 * the window's Closed event, opens the window, and returns a task that completes with the window's
 * ButtonResult once it closes.
 */
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Views;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Threading.Tasks;

namespace PelreRel.BaseWindows
{
    public class MsBoxCustomWindow : IMsBoxWindow<string>
    {
        private readonly PelreRel.Views.MsBoxCustomWindow _window;

        public MsBoxCustomWindow(PelreRel.Views.MsBoxCustomWindow window)
        {
            _window = window;
        }

        public Task<string> Show()
        {
            var tcs = new TaskCompletionSource<string>();

            // Subscribed before the window opens, so the task takes whatever ButtonResult holds at
            // the moment the window closes.
            _window.Closed += (_, _) => { tcs.TrySetResult(_window.ButtonResult); };

            _window.Show();

            return tcs.Task;
        }

        public Task<string> ShowDialog(Window ownerWindow)
        {
            var tcs = new TaskCompletionSource<string>();

            _window.Closed += (_, _) => { tcs.TrySetResult(_window.ButtonResult); };

            _window.ShowDialog(ownerWindow);

            return tcs.Task;
        }
    }
}
