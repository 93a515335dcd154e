/*
 * Loads the Avalonia markup for the application and, once the framework is ready, builds the
 * desktop main window. On macOS it first initializes the MonoMac application and installs an
 * AppDelegate whose hide flag comes from Assistant.IsAutoLaunch, so the activation policy is set
 * before the window exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PelreRel.ViewModels;
using System.Runtime.InteropServices;

namespace PelreRel
{
    public partial class App : Application
    {
        public static Window MainWindow;
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }
        public override void OnFrameworkInitializationCompleted()
        {
            SetUpDesktop();
        }
        private void SetUpDesktop()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Only macOS gets the native delegate, and NSApplication.Init must run before
                // SharedApplication is read.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    MonoMac.AppKit.NSApplication.Init();
                    MonoMac.AppKit.NSApplication.SharedApplication.Delegate = new AppDelegate(Assistant.IsAutoLaunch);
                }

                // Every launch, from BH or not, gets MainWindow; its constructor makes the one
                // MainWindowViewModel and reads the BH flags itself.
                desktop.MainWindow = new Views.MainWindow()
                {
                    ShowInTaskbar = true
                };

            }

            // The base call comes last, after the main window has been handed to the desktop
            // lifetime.
            base.OnFrameworkInitializationCompleted();
        }

    }
}
