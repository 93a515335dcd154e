using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace PelreRel
{
    public static class LifeTime
    {
        /// <summary>
        /// Works like the stock classic desktop start, but also stores the arguments on the
        /// lifetime and returns the exit code from Start.
        /// </summary>
        public static int StartWithClassicDesktopLifetimeEx(this AppBuilder builder, string[] args, ShutdownMode shutdownMode = ShutdownMode.OnLastWindowClose)
        {
            var lifetime = new ClassicDesktopStyleApplicationLifetime() { ShutdownMode = shutdownMode, Args = args};
            builder.SetupWithLifetime(lifetime);
            // An auto launch starts hidden: the window is set up but not handed to Start to show.
            if (Assistant.IsAutoLaunch) lifetime.MainWindow = null;
            return lifetime.Start(args);
        }
    }
}
