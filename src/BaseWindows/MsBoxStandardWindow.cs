/*
 * Wraps an Avalonia message-box window so that showing it returns a Task that completes with the
 * window's ButtonResult once the window closes, either as a free window through Show or as a modal
 * over an owner through ShowDialog.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using PelreRel.Enums;

namespace PelreRel.BaseWindows
{
    public class MsBoxStandardWindow : IMsBoxWindow<ButtonResult>
    {
        private Views.MsBoxStandardWindow _window;

        public MsBoxStandardWindow(Views.MsBoxStandardWindow window)
        {
            _window = window;
        }

        public Task<ButtonResult> Show()
        {
            var tcs = new TaskCompletionSource<ButtonResult>();
            // Each call adds its own Closed handler, which is not removed after it runs.
            // TrySetResult keeps a second Closed event from throwing.
            _window.Closed += (_, _) =>
            {
                tcs.TrySetResult(_window.ButtonResult);
            };
            
            _window.Show();

            return tcs.Task;
        }

        public Task<ButtonResult> ShowDialog(Window ownerWindow)
        {
            var tcs = new TaskCompletionSource<ButtonResult>();
            _window.Closed += (_, _) =>
            {
                tcs.TrySetResult(_window.ButtonResult);
            };

            _window.ShowDialog(ownerWindow);

            return tcs.Task;
        }
    }
}
