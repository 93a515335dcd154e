/*
 * Holds the bindable state of the main window: tab visibility and enable flags, wait overlay text,
 * cart count, connection text, download progress and icon bitmaps. Properties with backing fields
 * notify bound views through ReactiveUI's RaiseAndSetIfChanged, while the plain public fields
 * (download state, demo text, slider bounds) raise nothing. The constructor publishes itself
 * through a static Instance field and sets the starting tab visibility. Choosing tab 1 while the
 * store is flagged as disabled shows a maintenance dialog shortly afterwards and then moves the
 * selection back to tab 0.
 */
using Newtonsoft.Json;
using System;
using ReactiveUI;
using PelreRel.Views;
using PelreRel.DTO;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Threading;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Net.NetworkInformation;
using Avalonia.Threading;

namespace PelreRel.ViewModels

{
    public class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed view model
        /// and is null until one exists.
        /// </summary>
        public static MainWindowViewModel Instance;
        public string Greeting => "Welcome to Avalonia!";

        /// <summary>
        /// A plain field, so changing it sends no change notification to bindings.
        /// </summary>
        public string PasswordForDemoMode = "This is Demo Mode!!";

        private bool _IsDemoMode = false;
        public bool IsDemoMode
        {
            get => _IsDemoMode;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsDemoMode, value);
            }
        }

        /// <summary>
        /// Plain fields with no notification; a view reading these bounds sees only the values
        /// present when it reads them.
        /// </summary>
        public int MinParamValLeftX = 0;
        public int MaxParamValLeftX = 170;

        private Point _ParamLeftVal = new Point(0, 0);
        public Point ParamLeftVal
        {
            get => _ParamLeftVal;
            set
            {
                this.RaiseAndSetIfChanged(ref _ParamLeftVal, value);
            }
        }

        private bool _IsVisibleUploadTab = true;
        public bool IsVisibleUploadTab
        {
            get => _IsVisibleUploadTab;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleUploadTab, value);
            }
        }

        private bool _IsEnabledManager = true;
        public bool IsEnabledManager
        {
            get => _IsEnabledManager;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEnabledManager, value);
            }
        }

        private bool _IsEnabledStore = true;
        public bool IsEnabledStore
        {
            get => _IsEnabledStore;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEnabledStore, value);
            }
        }

        private bool _IsVisibleCartTab = true;
        public bool IsVisibleCartTab
        {
            get => _IsVisibleCartTab;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleCartTab, value);
            }
        }

        /// <summary>
        /// These download fields are plain public state shared through Instance, so updates to them
        /// are invisible to bindings.
        /// </summary>
        public bool IsDownloadPaused = false;
        public CancellationTokenSource FileDownloadCancel;
        public WebClient FileDownloadClient;

        public bool IsLocalizing = false;
        private string _CartCount = "0";
        public string CartCount
        {
            get => _CartCount;
            set
            {
                // The setter stores the value and then derives the notify-icon visibility from it,
                // so callers never set that flag separately for cart changes.
                this.RaiseAndSetIfChanged(ref _CartCount, value);
                // Only the exact string "0" hides the icon; any other value, including "" or "00",
                // shows it. For example, setting "3" shows the icon and setting "0" hides it
                // again.
                if (_CartCount == "0")
                {
                    IsVisibleNotifyIcon = false;
                }
                else
                {
                    IsVisibleNotifyIcon = true;
                }
            }
        }

        private bool _IsVisibleNotifyIcon = false;
        public bool IsVisibleNotifyIcon
        {
            get => _IsVisibleNotifyIcon;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleNotifyIcon, value);
            }
        }

        private bool _IsVisibleAdminTab = false;
        public bool IsVisibleAdminTab
        {
            get => _IsVisibleAdminTab;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleAdminTab, value);
            }
        }

        private bool _IsTabEnabled = true;

        public bool IsTabEnabled
        {
            get => _IsTabEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsTabEnabled, value);
            }
        }

        private bool _IsWaitVisible = false;
        public bool IsWaitVisible
        {
            get => _IsWaitVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsWaitVisible, value);
            }
        }

        private string _WaitHeader = "";
        public string WaitHeader
        {
            get => _WaitHeader;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaitHeader, value);
            }
        }

        private string _WaitContent = "";
        public string WaitContent
        {
            get => _WaitContent;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaitContent, value);
            }
        }

        /// <summary>
        /// Cached after the first read, so warning.png is loaded once and every later read returns
        /// the same Bitmap.
        /// </summary>
        private Bitmap _AlertImg = null;

        public Bitmap AlertImg
        {
            get
            {
                if (_AlertImg == null)
                {
                    _AlertImg = new Bitmap(Assistant.GetAssetFullPathFromName("warning.png"));
                }
                return _AlertImg;
            }
        }

        /// <summary>
        /// Cached the same way as AlertImg, loading Status.png only on first access.
        /// </summary>
        private Bitmap _StatusImg = null;

        public Bitmap StatusImg
        {
            get
            {
                if (_StatusImg == null)
                {
                    _StatusImg = new Bitmap(Assistant.GetAssetFullPathFromName("Status.png"));
                }
                return _StatusImg;
            }
        }

        /// <summary>
        /// Unlike the cached images, this and the other expression-bodied images build a new Bitmap
        /// from disk on every read.
        /// </summary>
        public Bitmap BHIcon => new Bitmap(Assistant.GetAssetFullPathFromName("BHIcon.png"));

        private string _CurrentCountryName = "";

        /// <summary>
        /// Computed on each read and never notified, so a bound view shows the version as it was
        /// when the binding read it.
        /// </summary>
        public string CPMVersionString => "build: " + Assistant.GetVersion();

        public string CurrentCountryName
        {
            get => _CurrentCountryName;
            set => this.RaiseAndSetIfChanged(ref _CurrentCountryName, value);
        }

        private string _BHConnectedString = "Disconnected!";
        public string BHConnectedString
        {
            get => _BHConnectedString;
            set => this.RaiseAndSetIfChanged(ref _BHConnectedString, value);
        }

        /// <summary>
        /// Each getter loads its file again and returns a new Bitmap on every access.
        /// </summary>
        public Bitmap OptionImage => new Bitmap(Assistant.GetAssetFullPathFromName("option.png"));
        public Bitmap SignInImage => new Bitmap(Assistant.GetAssetFullPathFromName("user.png"));
        public Bitmap ManagerImage => new Bitmap(Assistant.GetAssetFullPathFromName("manager.png"));
        public Bitmap StoreImage => new Bitmap(Assistant.GetAssetFullPathFromName("store.png"));
        public Bitmap HelpImage => new Bitmap(Assistant.GetAssetFullPathFromName("help.png"));
        public Bitmap ContactImage => new Bitmap(Assistant.GetAssetFullPathFromName("contact.png"));

        public Bitmap AdminImage => new Bitmap(Assistant.GetAssetFullPathFromName("admin.png"));

        private int _SelTab = 0;
        public int SelTab
        {
            get => _SelTab;
            set
            {
                // The new selection is stored and announced before the store check runs, so the
                // view switches to tab 1 even when maintenance then sends it back.
                this.RaiseAndSetIfChanged(ref _SelTab, value);
                // The maintenance dialog appears only when tab 1 is selected, the store-disabled
                // flag is set and the header text is non-empty; with an empty header the tab stays
                // selected and nothing is shown.
                if (value == 1)
                {
                    if (Assistant.IsStoreTabDisable)
                    {
                        if (Assistant.strStoreTabDisable != "")
                        {
                            // One-shot timer: AutoReset false makes Elapsed fire once, about 500
                            // ms after Start, while the setter returns at once.
                            System.Timers.Timer tmCheckMaintenance = new System.Timers.Timer()
                            {
                                AutoReset = false,
                                Interval = 500,
                            };
                            tmCheckMaintenance.Elapsed += (s, e) =>
                            {
                                // Elapsed runs off the UI thread, so the dialog and the tab reset
                                // are marshalled onto the Avalonia UI thread.
                                Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    // Awaiting the modal dialog keeps the tab reset from running
                                    // until the user dismisses it.
                                    await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                                    {
                                        ButtonDefinitions = PelreRel.Enums.ButtonEnum.Ok,
                                        ContentTitle = "The Store is Undergoing Maintenance right now!",
                                        ContentHeader = Assistant.strStoreTabDisable,
                                        ContentMessage = Assistant.strStoreTabDisableDesc,
                                        Style = PelreRel.Enums.Style.DarkMode,
                                        Icon = PelreRel.Enums.Icon.Warning
                                    }).ShowDialog(MainWindow.Instance);
                                    // Setting 0 runs this setter again, but value 0 skips the
                                    // store check, so the reset cannot loop.
                                    SelTab = 0;
                                    return;
                                }, DispatcherPriority.Normal);
                            };
                            tmCheckMaintenance.Start();
                        }
                    }
                }
            }
        }

        public Bitmap DeleteImage => new Bitmap(Assistant.GetAssetFullPathFromName("delete.png"));

        private int _ProgressBHValue = 0;
        public int ProgressBHValue
        {
            get => _ProgressBHValue;
            set
            {
                this.RaiseAndSetIfChanged(ref _ProgressBHValue, value);
            }
        }

        private bool _IsBHProgress = false;
        public bool IsBHProgress
        {
            get => _IsBHProgress;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsBHProgress, value);
            }
        }
        /// <summary>
        /// Default caption, which callers can replace while a download runs.
        /// </summary>
        private string _ProgressTitle = "Downloading for BH PeekTree...";
        public string ProgressTitle
        {
            get => _ProgressTitle;
            set
            {
                this.RaiseAndSetIfChanged(ref _ProgressTitle, value);
            }
        }

        /// <summary>
        /// A plain field with no change notification.
        /// </summary>
        public bool IsViewInBHProcessing;

        public MainWindowViewModel()
        {
            // Publishing the instance here lets other code reach this view model through the
            // static field without holding a reference.
            Instance = this;
            IsVisibleCartTab = true;
            // Overrides the field initializer, so the upload tab starts hidden while the cart tab
            // stays visible.
            IsVisibleUploadTab = false;
        }
    }
}
