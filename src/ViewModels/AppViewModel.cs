/*
 * Handles application-level commands: About switches the main window's view model to tab index 4,
 * and ShowCPM toggles the main window by checking IsVisible.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.ApplicationLifetimes;
using PelreRel.Views;
using SkiaSharp;
using System.Collections.Concurrent;

namespace PelreRel.ViewModels
{
    public class AppViewModel
    {

        public void AboutCommand()
        {
            MainWindowViewModel.Instance.SelTab = 4;
        }

        public void ShowCPMCommand()
        {
            if (!PelreRel.Views.MainWindow.Instance.IsVisible)
            {
                PelreRel.Views.MainWindow.Instance.Show();
            } else
            {
                PelreRel.Views.MainWindow.Instance.Hide();
            }
        }
    }
}
