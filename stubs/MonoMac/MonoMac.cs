// Plain stand-in for the MonoMac bindings (macOS AppKit/Foundation; not served by NuGet): only the
// members AppDelegate.cs and App.axaml.cs call. It keeps the application object, its delegate and
// activation policy in memory; there is no Dock or other running application to talk to.
using System;
using System.Collections.Generic;

namespace MonoMac.Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    public class NSNotification
    {
    }
}

namespace MonoMac.AppKit
{
    using MonoMac.Foundation;

    public enum NSApplicationActivationPolicy
    {
        Regular,
        Accessory,
        Prohibited
    }

    [Flags]
    public enum NSApplicationActivationOptions
    {
        ActivateAllWindows = 1,
        ActivateIgnoringOtherApps = 2
    }

    public class NSApplicationDelegate
    {
        public virtual void WillFinishLaunching(NSNotification notification) { }

        public virtual void DidFinishLaunching(NSNotification notification) { }
    }

    public class NSApplication
    {
        public static NSApplication SharedApplication { get; private set; }

        public NSApplicationDelegate Delegate { get; set; }

        public NSApplicationActivationPolicy ActivationPolicy { get; set; }

        public static void Init()
        {
            SharedApplication ??= new NSApplication();
        }
    }

    public class NSRunningApplication
    {
        public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication();

        public bool Active { get; private set; }

        /// <summary>
        /// Only this process is known here, so no other application is ever found.
        /// </summary>
        public static IEnumerable<NSRunningApplication> GetRunningApplications(string bundleIdentifier)
        {
            return Array.Empty<NSRunningApplication>();
        }

        public bool Activate(NSApplicationActivationOptions options)
        {
            Active = true;
            return true;
        }
    }
}
