/*
 * A macOS application delegate that sets how the process appears and brings it forward at launch.
 * The constructor sets the activation policy. WillFinishLaunching reads that policy back, and only
 * for Regular it activates every running Dock process. DidFinishLaunching then activates this
 * application, ignoring other apps.
 */
using System.Collections.Generic;
using Avalonia;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace PelreRel
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public static AppDelegate Current;

        public AppDelegate(bool hide)
        {
            // This instance is kept so that later code can reach it.
            Current = this;
            // Accessory keeps the app out of the Dock and the app switcher, while Regular gives it
            // a normal Dock icon.
            if (hide)
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
            else
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
        }
        public override void WillFinishLaunching(NSNotification notification)
        {
            if (NSApplication.SharedApplication.ActivationPolicy == NSApplicationActivationPolicy.Regular)
            {
                IEnumerable<NSRunningApplication> docks = NSRunningApplication.GetRunningApplications(@"com.apple.dock");
                foreach (NSRunningApplication dock in docks)
                {
                    dock.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
                }
            }

        }
        public override void DidFinishLaunching(NSNotification notification)
        {
            NSRunningApplication.CurrentApplication.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
        }
    }
}
