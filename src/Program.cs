/*
 * Reads the launch arguments into Assistant flags, prepares the working directory and log file,
 * and exits early if another process with the same name runs. Otherwise it starts the Avalonia app
 * through the custom lifetime, which keeps an auto launch hidden. The finally block writes the
 * shutdown line and closes the log on every path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using System;
using System.Diagnostics;
using System.Net.Http;
using Avalonia.Logging;

namespace PelreRel
{
  class Program
  {
    [STAThread]
    public static void Main(string[] args)
    {
      try
      {
        // Read Args

        if (args.Length > 0)
        {
          // Any value but "false" means auto launch, and any argument at all marks a start from
          // the manager. Example: {"true", "x", "ABC"} sets auto launch, store view and SKU "ABC".
          if (args[0] == "false") Assistant.IsAutoLaunch = false;
          else Assistant.IsAutoLaunch = true;  // for auto launch server

          Assistant.IsFromBH = true; // BHManager Server Start and Create Instance

          if (args.Length >= 2)
          {
            Assistant.IsStoreView = true;

            if (args.Length > 2)
            {
              Assistant.SelectedSKU = args[2];
            }
          }
        }

        string version = Assistant.GetVersion();
        Assistant.CreateWorkingDirectory(); // create temporary working directory ( transparent ) 

        // init log file
        Assistant.InitLogFile(1073152);

        Assistant.LogToFile($"------ Starting CPM ({version}) ------");
          // arguments
          foreach (var arg in args) Assistant.LogToFile(arg);

        // Returning here still runs finally, so the log records a shutdown.
        if (AlreadyRunning()) return;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetimeEx(args);

      }
      catch (Exception ex)
      {
                // Only the message is logged; the stack trace is dropped.
                Assistant.LogToFile(ex.Message);
      }
      finally
      {
                Assistant.LogToFile("------ Shutdown CPM ------");

        // close log file
        Assistant.CloseLogFile();
      }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
      return AppBuilder.Configure<App>()
          .UsePlatformDetect()
          .LogToTrace(LogEventLevel.Warning)
          .UseReactiveUI();
    }

        static bool AlreadyRunning()
        {
            Process[] processList = Process.GetProcesses();
            Process current = Process.GetCurrentProcess();
            foreach (Process p in processList)
            {
                // Matches by process name only, so any other process sharing this executable name
                // counts as a running instance.
                if (current.ProcessName == p.ProcessName && current.Id != p.Id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
