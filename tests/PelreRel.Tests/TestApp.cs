using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;

[assembly: AvaloniaTestApplication(typeof(PelreRel.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// One application and one main window for the whole run, as in the program.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace PelreRel.Tests
{
    /// <summary>
    /// The program's own App (theme, styles, tray menu) on Avalonia's headless platform with Skia
    /// drawing, so views render as they do on screen.
    /// </summary>
    public class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
            .UseSkia()
            .UseReactiveUI()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
