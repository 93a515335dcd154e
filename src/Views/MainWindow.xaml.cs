/*
 * Runs the application's main window and its link to the companion process that identifiers here
 * call BH, which it reaches over a named pipe. Messages in both directions are single strings of
 * fields joined by ":::", and the first field is a BH_LM_COMMAND name. At startup the window is
 * minimized, and the first open shows a wait overlay and runs Init. Init loads a news feed and the
 * settings database on a worker, then connects the pipe and starts the ping timer. OnServerMessage
 * handles every incoming message on the UI thread; sign-in, localize, release and other requests
 * change shared singletons such as the view models, DatabaseManager, PipeManager and the Assistant
 * flags. The user-action handlers further down send requests back the other way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Pipe;
using PelreRel.Services;
using PelreRel.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Text;
using System.Threading;
using System.Timers;


namespace PelreRel.Views
{
	/// <summary>
	/// The constructor stores the window in the static Instance, and the dialogs in this class use
	/// it as their owner, so only one window is expected per process.
	/// </summary>
	public class MainWindow : Window
	{

		/// <summary>
		/// One-shot timer that restarts itself at the end of each tick, so ticks never overlap.
		/// CreateClientPipe starts it only after the pipe has been created, and MainWindow_Closed
		/// stops and disposes it.
		/// </summary>
		System.Timers.Timer Ping_Timer;
		/// <summary>
		/// True means a ping has gone out and no RESPONSE_PONG has come back since. For example,
		/// the tick at 10 s sets it true, a pong clears it, and the tick at 20 s sets it again. If
		/// no pong follows, the tick at 30 s finds it still true and shows "Disconnected!".
		/// </summary>
		bool last_ping_state = false;

		/// <summary>
		/// Set true by OnConnected and by RESPONSE_SIGNEDIN, and false by OnDisconnected and
		/// CloseAllPipe. It decides whether add and view requests go out, whether a preview goes to
		/// BH or opens locally, and whether closing hides the window instead.
		/// </summary>
		bool IsBHConnected = false;
		/// <summary>
		/// Stays false until RESPONSE_SIGNEDIN has finished its setup. Each ping carries its value,
		/// and the REQUEST_ADDFREEDB worker waits for it for about five seconds.
		/// </summary>
		bool _initCompleted = false;

		public static MainWindow Instance;
		/// <summary>
		/// The download started by REQUEST_LOCALIZE. Its Tag holds the SKU. While IsDownloading is
		/// true, closing asks for confirmation, REQUEST_ISDOWNLOADING answers YES, and the cancel
		/// button can stop it.
		/// </summary>
		private DownloadManager localizeDownloadManager;

		object lock_object = new object();
		public ManualResetEvent mre = new ManualResetEvent(false);

		public MainWindow()
		{
			try
			{
				Assistant.LogToFile("Boot-1");
				// Only on macOS is the window font replaced; other platforms keep the theme
				// default.
				if (Assistant.IsMacOS())
				{
					this.FontFamily = new Avalonia.Media.FontFamily("Helvetica Neue");
				}
				Assistant.LogToFile("Boot-1A");
				// The views built by the XAML read SignInViewModel.Instance, so it comes first.
				SignInViewModel.Instance = new SignInViewModel();
				InitializeComponent();

				Assistant.LogToFile("Boot-1B");

			}
			catch (Exception ex)
			{
				// Only the stack trace is logged. Construction goes on, so the DataContext and
				// event wiring below still run after a failed load.
				Assistant.LogToFile(ex.StackTrace);
			}
			DataContext = new MainWindowViewModel();

			if (!Assistant.IsMacOS())
			{
				// The window starts minimized off macOS. MainWindow_Opened restores it to Normal
				// on the first open, after the wait overlay is up and Init has started.
				WindowState = WindowState.Minimized;
			}

			Assistant.LogToFile("Boot-2");

			// Opened runs first-open setup, Closing decides between closing, hiding and
			// confirming, and Closed shuts down the pipe and the timer.
			Opened += MainWindow_Opened;
			Closed += MainWindow_Closed;
			Closing += MainWindow_Closing;

			// The cancel button acts only on the localize download (see
			// BtnCancelDownloading_Click), not on the pack downloads run from the manager view.
			this.FindControl<Button>("btnCancelDownloading").Click += BtnCancelDownloading_Click;

			this.FindControl<TabControl>("SideBar").SelectionChanged += Tab_SelectionChanged;

			Assistant.LogToFile("Boot-3");
			// The timer is built here but not started. CreateClientPipe starts it once the pipe
			// exists, and each tick restarts it.
			if (Ping_Timer == null)
			{
				Ping_Timer = new System.Timers.Timer();
				Ping_Timer.AutoReset = false;
				Ping_Timer.Interval = 10000; // interval with miliSec
				Ping_Timer.Elapsed += (ss, ee) =>
				{
					try
					{
						// Concatenation turns the enum into its name and the bool into "True" or
						// "False", so a message looks like "REQUEST_PING:::False" until sign-in
						// completes.
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_PING + ":::" + _initCompleted);
						// The first tick after a pong only marks the ping as outstanding. A tick
						// that finds the previous ping still unanswered reports the link as lost.
						if (last_ping_state == false)
						{
							last_ping_state = true;
						}
						else
						{
							MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
						}
					}
					catch (Exception ex)
					{
						// A failed send counts as a lost link immediately, and the exception is
						// only logged.
						MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
						Assistant.LogToFile(ex.Message);
					}
					// With AutoReset off, this restart is what keeps pinging. It runs after both
					// the success path and the failure path.
					Ping_Timer.Start();
				};
			}

			Instance = this;
			// On an auto launch the first-open work runs now, from the constructor. When Opened
			// fires later, isFirstOpened makes MainWindow_Opened skip Init and the KeyDown hook.
			if (Assistant.IsAutoLaunch) 
			{

				MainWindow_Opened(this, null);
			} 
		}

		/// <summary>
		/// Also called with null arguments when BH sends REQUEST_LOCALIZE_STOP. It does nothing
		/// unless a localize download is running, and it changes only the progress title before
		/// calling Stop.
		/// </summary>
		private void BtnCancelDownloading_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (localizeDownloadManager != null && localizeDownloadManager.IsDownloading)
			{
				MainWindowViewModel.Instance.ProgressTitle = "Download Canceling...";
				localizeDownloadManager.Stop();
			}
		}

		/// <summary>
		/// The branches are checked in order: forced close, pack download, localize download, kill
		/// from BH, then hide-instead-of-close. Because the handler is async void, any choice made
		/// after an await cannot affect this close. That is why each confirming branch cancels
		/// first and calls Close again itself.
		/// </summary>
		private async void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			// Programmatic closes that must not be stopped set IsForceClose first, so the repeated
			// Close after a confirmation returns here.
			if (Assistant.IsForceClose == true)
			{
				e.Cancel = false;
				return;
			}

			// A pack download that is running or paused. After a REQUEST_KILL (isClosable) or with
			// start-automatically on, the close is refused silently and the download keeps going.
			if (MainWindowViewModel.Instance.IsDownloadPaused == true || ManagerViewModel.Instance.IsDownloading == true)
			{
				Assistant.LogToFile("MainWindow_Closing: 01");
				if (isClosable == true || OptionViewModel.Instance.IsStartAutomatically == true)
				{
					e.Cancel = true;
					return;
				}
				else
				{
					// The close waits for the answer: it is held here and made again only after OK;
					// Cancel or closing the box (None) keeps the window and the download.
					e.Cancel = true;
					if (await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.OkCancel,
						ContentTitle = "BraleVia Manager",
						ContentHeader = "Are you sure to cancel the current Downloading?",
						ContentMessage = "If pressing OK button then it will be remove all the items downloaded already.",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(this) != ButtonResult.Ok)
					{
						e.Cancel = true;
						return;
					}
					else 
					{
						// After OK, the file download token is cancelled first. A paused download
						// is resumed through PauseResumeDownload and given 1.5 s before
						// CancelDownload. Then DoWorkAfterCancelDownloading clears what was
						// downloaded.
						if (MainWindowViewModel.Instance.FileDownloadCancel != null)
						{
							MainWindowViewModel.Instance.FileDownloadCancel.Cancel();
						}
						if (MainWindowViewModel.Instance.IsDownloadPaused == true)
						{
							ManagerView.Instance.PauseResumeDownload();
							Thread.Sleep(1500);
						}
						ManagerView.Instance.CancelDownload();
						ManagerView.Instance.DoWorkAfterCancelDownloading(); //remove all the db

						// The download flags are cleared and IsForceClose is set, so the Close
						// below passes the first check instead of asking again.
						ManagerViewModel.Instance.IsDownloading = false;
						MainWindowViewModel.Instance.IsDownloadPaused = false;
						Assistant.IsForceClose = true;
						Close();
					}
				}
			}
			else if (localizeDownloadManager != null && localizeDownloadManager.IsDownloading)
			{
				Assistant.LogToFile("MainWindow_Closing: 02");
				// A localize download follows the same rule: a kill request or start-automatically
				// refuses the close without asking.
				if (isClosable == true || OptionViewModel.Instance.IsStartAutomatically == true)
				{
					e.Cancel = true;
					return;
				}
				else
				{
					e.Cancel = true;
					if (await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{


						ButtonDefinitions = ButtonEnum.OkCancel,
						ContentTitle = "Download in Progress!",
						ContentHeader = "Stop the current Localizing Process?",
						ContentMessage = "Pressing the 'OK' will be remove all the files downloaded already from this BraleVia",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(this) != ButtonResult.Ok)
					{
						e.Cancel = true;
						return;
					}
					else
					{
						// Stop comes before the message so BH learns of the stop with the SKU from
						// Tag. The destination folder is deleted before the field is cleared,
						// because DestPath is read from the manager.
						localizeDownloadManager.Stop();

						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_STOP + ":::" + (string)localizeDownloadManager.Tag);
						// Remove the entire directory and its contents.
						Assistant.DeleteFiles(localizeDownloadManager.DestPath, true);
						localizeDownloadManager = null;
						Assistant.IsForceClose = true;
						Close();
					}
				}
			}
			else if(isClosable == true && Assistant.IsFromBH == true)
			{
				Assistant.LogToFile("MainWindow_Closing: 03");
				e.Cancel = false;
			}
			else if (OptionViewModel.Instance.IsStartAutomatically == true || Assistant.IsFromBH == true)
			{
                // With start-automatically on, or when launched from BH, a connected window hides
                // and remembers its position instead of closing. If BH is not connected, Cancel
                // stays false and the window really closes.
                if (IsBHConnected == true)
                {
					Assistant.LogToFile("MainWindow_Closing: 05");
					e.Cancel = true;
					GetLocation();
					this.Hide();
				}
			}
			Assistant.LogToFile("MainWindow_Closing: 06");
		}

	
		/// <summary>
		/// Any tab change stops a running preview through StopPreviewPlayback, which also sends
		/// REQUEST_NOWSTOPPING to BH.
		/// </summary>
		private void Tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			StopPreviewPlayback();

			// While a localize download runs, its progress bar is hidden on the store tab and
			// shown on every other tab.
			if (e.AddedItems.Count > 0 && e.AddedItems[0].GetType() == typeof(TabItem))
			{
				var item = (TabItem)e.AddedItems[0];
				if (item.Name == "StoreTabItem")
				{
					if (MainWindowViewModel.Instance.IsLocalizing == true)
					{
						MainWindowViewModel.Instance.IsBHProgress = false;
					}
				}
				else
				{
					if (MainWindowViewModel.Instance.IsLocalizing == true)
					{
						MainWindowViewModel.Instance.IsBHProgress = true;
					}
				}
			}
		}

		/// <summary>
		/// Runs after the close can no longer be cancelled: it tells BH that the window closed,
		/// stops the ping timer, and closes the pipes.
		/// </summary>
		private void MainWindow_Closed(object sender, EventArgs e)
		{

			PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.CLOSED.ToString());
			if (Ping_Timer != null)
			{
				Ping_Timer.Stop();
				Ping_Timer.Close();
			}
			CloseAllPipe();
		}

		/// <summary>
		/// The ShowDialog task is not awaited, so this returns while the box is still open.
		/// </summary>
		private void ShowMsg(string title, string desc)
		{
			MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
			{
				ButtonDefinitions = ButtonEnum.Ok,
				ContentTitle = "BraleVia Manager",
				ContentHeader = title,
				ContentMessage = desc,
				Style = Style.DarkMode,
				Icon = Enums.Icon.Warning
			}).ShowDialog(Instance);
		}

		/// <summary>
		/// Clears the sign-in prompt, then does the slow startup work on a BackgroundWorker. The
		/// news download, settings database and pipe connection run off the UI thread. The news
		/// handling, store selection and disk-space warning are posted back to the UI thread when
		/// the worker finishes.
		/// </summary>
		private void Init()
		{
			ManagerViewModel.Instance.IsVisibleSignInState = false;


			BackgroundWorker worker = new BackgroundWorker();
			// In this order: the news feed into _news, the settings database, then the pipe. The
			// pipe callbacks and the ping timer therefore start only after the settings database
			// exists.
			worker.DoWork += (ss, ee) => {
				Assistant.LogToFile("Boot-5");
				_news = BraleViasServer.Instance.DownloadNews("");
				Assistant.LogToFile("Boot-6");
				DatabaseManager.Instance.CreateSettingDB();
				Assistant.LogToFile("Boot-7");
				CreateClientPipe();
			};
			worker.RunWorkerCompleted += (ss, ee) => {

				// The whole completion body is posted to the UI thread, because it shows dialogs
				// and sets view-model properties.
				Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => {
					HideProgressWindow();

					Assistant.LogToFile("Boot-10");

					// A null _news skips all news handling, and startup goes straight to the store
					// selection and the space check.
					if (_news != null)
					{
						string title = _news.Title.Text;
						// Prefixes are matched without regard to case, but the stored title keeps
						// its original case. For example, "Update: Fixes" becomes " Fixes", with
						// the leading space kept.
						if (_news.Title.Text.ToLower().StartsWith("kill:") || _news.Title.Text.ToLower().StartsWith("update:") || _news.Title.Text.ToLower().StartsWith("download:"))
						{
							Assistant.LogToFile("Boot-10a");
							if (_news.Title.Text.ToLower().StartsWith("kill:"))
							{
								// Each cut is the length of its prefix: "kill:" is 5 characters,
								// "update:" is 7 and "download:" is 9.
								title = title.Substring(5);
							}
							else if (_news.Title.Text.ToLower().StartsWith("update:"))
							{
								title = title.Substring(7);
							}
							else
							{
								title = title.Substring(9);
							}

							Assistant.strWarningMsg = title;
							Assistant.strWarningDesc = _news.Description.Text;
							// "kill:" and "download:" take the same path but set different flags,
							// IsCriticalMsg or IsWarningMsg.
							if (_news.Title.Text.ToLower().StartsWith("kill:")) 
							{
								Assistant.IsCriticalMsg = true;
								Assistant.LogToFile("Boot-10a kill : " + _news.Title.Text);
								// If the window is visible, the notice is shown and the app closes
								// and opens the download page. If it is hidden, only the flag
								// stays set, and the REQUEST_VISIBLE handler shows the notice
								// later.
								if (this.IsVisible == true)
								{
									await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
									{
										ButtonDefinitions = ButtonEnum.Ok,
										ContentTitle = "BraleVia Manager",
										ContentHeader = Assistant.strWarningMsg,
										ContentMessage = Assistant.strWarningDesc,
										Style = Style.DarkMode,
										Icon = Enums.Icon.Warning
									}).ShowDialog(Instance);

									Assistant.IsForceClose = true;
									Assistant.OpenUrl("https://vendor.example/downloads-cpm/");
									this.Close();
								}
								// Both "kill:" and "download:" return here, so the store selection
								// and the space check below do not run.
								return;
							}
							else if (_news.Title.Text.ToLower().StartsWith("download:")) 
							{
								Assistant.IsWarningMsg = true;
								Assistant.LogToFile("Boot-10a download: " + _news.Title.Text);
								if (this.IsVisible == true)
								{
									await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
									{
										ButtonDefinitions = ButtonEnum.Ok,
										ContentTitle = "BraleVia Manager",
										ContentHeader = Assistant.strWarningMsg,
										ContentMessage = Assistant.strWarningDesc,
										Style = Style.DarkMode,
										Icon = Enums.Icon.Warning
									}).ShowDialog(Instance);

									Assistant.IsForceClose = true;
									Assistant.OpenUrl("https://vendor.example/downloads-cpm/");
									this.Close();
								}
								return;
							}

						}
						else 
						{

							// "store:" disables the store tab and hides the cart. The text after
							// its 6 characters becomes the message shown for the disabled tab.
							if (_news.Title.Text.ToLower().StartsWith("store:"))
							{
								Assistant.IsStoreTabDisable = true;
								MainWindowViewModel.Instance.IsVisibleCartTab = false;
								Assistant.LogToFile("Boot-10b");
								title = _news.Title.Text;
								Assistant.strStoreTabDisable=title.Substring(6);
								Assistant.strStoreTabDisableDesc = _news.Description.Text;
							}
						}
						Assistant.LogToFile("Boot-10c");
						ManagerViewModel.Instance.NewsPanelVisible = true;
						// A "store:" title stays out of the news panel; any other title, including
						// an "update:" title with its prefix cut, becomes the panel header.
						if(!_news.Title.Text.ToLower().StartsWith("store:")) { 
							ManagerViewModel.Instance.News_Title = title;
							ManagerViewModel.Instance.News_Description = _news.Description.Text;
						}
						Assistant.LogToFile("Boot-11");
						// Entries titled "kill:" or "store:" are dropped, and "update:" entries
						// lose their prefix. The text comes from Summary, or otherwise from
						// Content, which is assumed to be TextSyndicationContent.
						foreach (SyndicationItem item in _news.Items)
						{
							string itemTitle = "";
							string desc = "";
							if (item.Title != null)
							{
								if (item.Title.Text.ToLower().StartsWith("update:"))
								{
									itemTitle = item.Title.Text.Substring(7);
								}
								else if (item.Title.Text.ToLower().StartsWith("kill:"))
								{
									itemTitle = "";
								}
								else if (item.Title.Text.ToLower().StartsWith("store:"))
								{
									itemTitle = "";
								}
								else
								{
									itemTitle = item.Title.Text;
								}
							}
							if (item.Summary != null)
							{
								desc = item.Summary.Text;
							}
							else if (item.Content != null)
							{
								desc = ((TextSyndicationContent)item.Content).Text;
							}
							if (itemTitle != "")
								ManagerView.Instance.AddNews(itemTitle, desc);
						}
						Assistant.LogToFile("Boot-12");
					}
					
					Assistant.LogToFile("Boot-13");

					//select item on store page by SKU
					if (Assistant.IsStoreView)
					{
						MainWindowViewModel.Instance.SelTab = 1;
						scrollAndSelectStoreItem(Assistant.SelectedSKU, 1000);
					}
					Assistant.LogToFile("Boot-14");
					//left space is less than 5GB? 
					if (DatabaseManager.Instance.Options != null && 
                        !string.IsNullOrEmpty(DatabaseManager.Instance.Options.default_path) && 
                        Directory.Exists(DatabaseManager.Instance.Options.default_path) && 
                        Assistant.GetFreeSpace(DatabaseManager.Instance.Options.default_path) < 5)
					{
						await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
						{
							ButtonDefinitions = ButtonEnum.Ok,
							ContentTitle = "Space is Running Low!",
							ContentHeader = "Your Available Space is currently under 5GB.",
							ContentMessage = "Please change the 'Default Path' on the Options Page to a location with more capacity as soon as possible.",
							Style = Style.DarkMode,
							Icon = Enums.Icon.Warning
						}).ShowDialog(Instance);
					}
					Assistant.LogToFile("Boot-15");
					Assistant.LogToFile("Boot-16");

				}, Avalonia.Threading.DispatcherPriority.Normal);
				Assistant.LogToFile("Boot-17");
			};
			
			worker.RunWorkerAsync();

			Assistant.LogToFile("Init() Finished!!>>>>>>>>>>>");
		}

		/// <summary>
		/// Two lists filled side by side during REQUEST_LOCALIZE, one URL and one folder per sound
		/// file, and cleared at each new localize. The completion handler hands them to a second
		/// DownloadManager for the .wf cache files.
		/// </summary>
		List<string> wfCacheUrls = new List<string>();
		List<string> destWfCachePaths = new List<string>();
		/// <summary>
		/// Switches to the store tab and selects the row for a SKU. It looks at top-level packs
		/// first, then selects a parent pack whose child matches. The delay lets the list settle
		/// before it scrolls again and opens the A or B pack view.
		/// </summary>
		private void scrollAndSelectStoreItem(string sku, int delay = 1000) 
		{

			this.FindControl<TabItem>("StoreTabItem").IsSelected = true;
			StoreView storeView = this.FindControl<StoreView>("viewStoreView");
			

			// A SKU of one character or less, or a store that has not loaded yet, leaves only the
			// tab switch done.
			if (sku.Length> 1 && StoreViewModel.Instance != null && StoreViewModel.Instance.Items != null)
			{
				var find = StoreViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
				if (find == null)
				{
					foreach (var item in StoreViewModel.Instance.Items)
					{
						if (item.PacksItem.Child_Items != null && item.PacksItem.Child_Items.Count > 0)
						{
							var find_child = item.PacksItem.Child_Items.Where(x => x.SKU == sku).FirstOrDefault();
							if (find_child != null)
							{
								find = item;
								break;
							}
						}
					}
				}
				if (find != null)
				{
					// Setting SelectedItem from code does not run the view's handler, so it is
					// called directly to update the detail pane.
					storeView.ListBoxItems.SelectedItem = find;
					storeView.ListboxItems_SelectionChanged(null,null);
					storeView.ListBoxItems.ScrollIntoView(find);
					// A new one-shot timer is made for each call. Its tick runs on a pool thread,
					// so the UI work is posted to the dispatcher.
					System.Timers.Timer timer = new System.Timers.Timer()
					{
						AutoReset = false,
						Interval = delay,
					};
					timer.Elapsed += (ss, ee) =>
					{
						try
						{
							Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
							{
								storeView.ListBoxItems.ScrollIntoView(find);
								// The last letter of the SKU picks the version: "X100A" opens the
								// A pack and "X100B" the B pack, and any other ending only
								// scrolls.
								if (sku.EndsWith("A")) 
								{
									storeView.BtnAPack_Click(null, null);
								}
								else if (sku.EndsWith("B"))
								{
									storeView.BtnBPack_Click(null, null);
								}

							}, Avalonia.Threading.DispatcherPriority.Normal);
						}
						catch (Exception ex)
						{
							//don't worry
						}
					};
					timer.Start();

				}
			}
		}

		/// <summary>
		/// Shows the shared wait overlay with the given header. HideProgressWindow removes it when
		/// Init's worker completes.
		/// </summary>
		public void ShowProgressWindow(string header, string content)
		{
			MainWindowViewModel.Instance.WaitHeader = header;
			MainWindowViewModel.Instance.WaitContent = "Please Wait...";
			MainWindowViewModel.Instance.IsWaitVisible = true;
		}

		public void HideProgressWindow()
		{
			MainWindowViewModel.Instance.IsWaitVisible = false;
		}

		/// <summary>
		/// Guards the one-time work in MainWindow_Opened, which can run from the constructor, from
		/// Opened, and after each Show that follows a Hide.
		/// </summary>
		bool isFirstOpened = false;
		/// <summary>
		/// Time of the last F12 handled or ignored, in DateTime ticks, used to debounce the toggle.
		/// </summary>
		long lastF12Ticks = 0;

		private void MainWindow_Opened(object sender, EventArgs e)
		{
			if (isFirstOpened == false)
			{

				Assistant.LogToFile("Boot-4");

				// Registers the code-page encodings that .NET Core does not include by default, so
				// Encoding.GetEncoding can return them.
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);



				this.ShowProgressWindow("Initializing...", "Please Wait...");

				// The manager tab and the "All" filter are selected before Init, so the list opens
				// in its default state.
				MainWindowViewModel.Instance.SelTab = 0; //Manager Tab

				ManagerViewModel.Instance.SelectedFilterId = 0; //default : All CP (0)


				Init();

				if (!Assistant.IsMacOS())
				{
					WindowState = WindowState.Normal;
				}
				// When BH launched the window automatically, it hides right after startup and
				// keeps its position for a later REQUEST_VISIBLE or F12.
				if (Assistant.IsFromBH == true && Assistant.IsAutoLaunch == true) 
				{
					GetLocation();
					this.Hide();

				}
			}


			// F12 is hooked on the first open only: an auto launch runs this from the constructor
			// and the Opened event runs it again, as does every Show after a Hide.
			if (isFirstOpened == false)
			this.KeyDown += (s, args) => 
			{
				if (args.Key == Key.F12) 
				{
					var currentTicks = DateTime.Now.Ticks;

					// A press within one second of the last one is ignored but still moves the
					// timestamp. For example, a press at 0 s toggles, a repeat at 0.8 s is
					// ignored, and so is one at 1.5 s (0.7 s after 0.8). A press at 3 s toggles
					// again.
					if (currentTicks - lastF12Ticks < TimeSpan.TicksPerSecond)
					{
						lastF12Ticks = currentTicks;

						return;
					}

					Assistant.LogToFile("F12 pressed");

					// F12 hides a visible window and saves its position, and shows a hidden one at
					// the saved position.
					if (this.IsVisible == true)
					{
						GetLocation();
						this.Hide();
					}
					else
					{
						SetLocation();
						//LOGIC TO FIX WINDOW ON TOP BUT ALLOW MOVING ACROSS APPS
						Topmost = true;
						this.WindowState = WindowState.Normal;
						this.Show();
						this.BringIntoView();
						this.Activate();
						Topmost = false;
					}
					
					lastF12Ticks = DateTime.Now.Ticks;
				}
			};
			isFirstOpened = true;
			// The window must be focusable to receive key events, so the F12 handler can fire.
			this.Focusable= true;
			this.Focus();
		}

		/// <summary>
		/// Last saved window position. (0, 0) counts as never saved, so SetLocation leaves the
		/// position alone then, including when the window really was at the origin.
		/// </summary>
		int LocX = 0;
		int LocY = 0;
		private void GetLocation()
		{
			LocX = this.Position.X;
			LocY = this.Position.Y;
		}
		private void SetLocation()
		{
			if (LocX == 0 && LocY == 0)
			{

			}
			else
			{
				this.Position = new PixelPoint(LocX, LocY);
				this.InvalidateVisual();
			}
		}

		private void InitializeComponent()
		{

			AvaloniaXamlLoader.Load(this);
		}

		/// <summary>
		/// Closes the pipes through PipeManager and marks BH as disconnected, so add and view
		/// requests are refused from then on.
		/// </summary>
		private void CloseAllPipe()
		{
			PipeManager.Instance.CloseAllPipe();
			IsBHConnected = false;
		}

		/// <summary>
		/// Set by REQUEST_KILL just before Close and cleared on each new connection. In
		/// MainWindow_Closing it lets a kill from BH close the window, and it refuses the close
		/// silently while a download runs.
		/// </summary>
		private bool isClosable = false;


		/// <summary>
		/// Called by PipeManager when the pipe connects. It resets the ping state, so the next tick
		/// counts as the first one after a pong.
		/// </summary>
		public void OnConnected(NamedPipeConnection<string, string> connection)
		{
			isClosable = false;
			IsBHConnected = true;
			last_ping_state = false;
			MainWindowViewModel.Instance.BHConnectedString = "Connected!";
		}

		/// <summary>
		/// Invoked when the client disconnects from the server (e.g., just before the client process ends).
		/// </summary>
		public void OnDisconnected(NamedPipeConnection<string, string> connection)
		{
			// Posted to the UI thread. Every CP item is enabled again, which undoes the disabling
			// done for packs that RESPONSE_EXISTCPINBHDB reported as present.
			Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => {
				IsBHConnected = false;
				MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
				ManagerViewModel.Instance.EnableAllCPItems();
				Assistant.LogToFile("OnDisconnected");
			}, Avalonia.Threading.DispatcherPriority.Normal);


		}

		/// <summary>
		/// Filled by Init's worker thread and read in that worker's completion handler.
		/// </summary>
		private SyndicationFeed _news = null;

		/// <summary>
		/// Posts the handling to the UI thread, splits the message on ":::", and picks a branch by
		/// comparing the first field with BH_LM_COMMAND names. Most branches read tokens[1] and
		/// beyond without checking the length first.
		/// </summary>
		public void OnServerMessage(NamedPipeConnection<string, string> connection, string message)
		{
			Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
			{
				// StringSplitOptions.None keeps empty fields. "CHANGED_LOCAL_PATH:::" gives {
				// "CHANGED_LOCAL_PATH", "" }, which is the empty-path case below.
				string[] tokens = message.Split(new string[] { ":::" }, StringSplitOptions.None);
				if (tokens.Length == 0)
					return;
				string token = tokens[0];

				// A new path is stored, saved, and shown, and then the options view gets the old
				// path for its follow-up work.
				if (token == BH_LM_COMMAND.CHANGED_LOCAL_PATH.ToString())
				{
					var last_path = OptionViewModel.Instance.DefaultPath;
					if (tokens[1] != String.Empty)
					{
						DatabaseManager.Instance.Options.default_path = tokens[1];
						OptionViewModel.Instance.DefaultPath = tokens[1];
						DatabaseManager.Instance.UpdateUserOptionData();

						OptionView.Instance.DoAfterLocalPathChanged(last_path);
					}
					else
					{
						// An empty path clears the stored value and shows "(not set)". Any .wf
						// cache files under the old path are removed.
						DatabaseManager.Instance.Options.default_path = "";
						DatabaseManager.Instance.UpdateUserOptionData();
						OptionViewModel.Instance.DefaultPath = "(not set)";

						//Remove all wfCache files
						if (last_path != string.Empty)
                        {
							Assistant.RemoveAllWfCacheFiles(new DirectoryInfo(last_path), ".wf");
						}
					}
				}
				else if (token == BH_LM_COMMAND.CHANGED_SERVER_NAME.ToString())
				{
					// An empty server name is logged and ignored. Otherwise it is saved and mapped
					// to the option list index.
					Assistant.LogToFile("CHANGED_SERVER_NAME: >>> " + tokens[1]);
						
					if (tokens[1] != String.Empty)
					{
						DatabaseManager.Instance.Options.server_name = tokens[1];	
						DatabaseManager.Instance.UpdateUserOptionData();

						int selIndex = Assistant.GetIndexFromServerName(tokens[1]);
						OptionViewModel.Instance.ServerIndex = selIndex;
					}
					
				}
				else if (token == BH_LM_COMMAND.REQUEST_GOTO_STORE.ToString())
				{
					// Same selection as at startup, with a 100 ms delay before the second scroll
					// and the version button.
					string sku = tokens[1];
				 	await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
				 	{
				 		scrollAndSelectStoreItem(sku,100);
				 	}, Avalonia.Threading.DispatcherPriority.Normal);
				}
				else if (token == BH_LM_COMMAND.REQUEST_KILL.ToString())
				{
					// A window that was not started by BH is brought forward first. Then
					// isClosable is set and Close runs through MainWindow_Closing, which can still
					// refuse the close while a download runs, or hide the window instead.
					if (!Assistant.IsFromBH)
					{
						SetLocation();
						Topmost = true;
						WindowState = WindowState.Normal;
						Show();
						this.BringIntoView();
						Activate();
						Topmost = false;
					}
                    Assistant.LogToFile("REQUEST_KILL");
					
					isClosable = true;
					Close();
				}
				else if (token == BH_LM_COMMAND.REQUEST_VISIBLE.ToString())
				{
					// Restores the saved position, then uses the same brief Topmost trick as F12
					// to bring the window to the front.
					Assistant.LogToFile("REQUEST_VISIBLE");
					SetLocation();
					Topmost = true;
					WindowState = WindowState.Normal;
					Show();
					this.BringIntoView();
					Activate();
					Topmost = false;
					// While signed out, BH is asked to sign in again each time it reveals the
					// window.
					if (!WPServer.Instance.IsSignIn)
					{
						Assistant.LogToFile("Re-send the Sign-in Request");
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_SIGNIN.ToString());
					}
					//show the notices held back while the window was hidden
					await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
					{
						// The notice that Init kept back while the window was hidden is shown now.
						// The flag is cleared first, then the app force-closes and opens the
						// download page.
						if (Assistant.IsWarningMsg)
						{
							Assistant.IsWarningMsg = false;
							await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
							{
								ButtonDefinitions = ButtonEnum.Ok,
								ContentTitle = "BraleVia Manager",
								ContentHeader = Assistant.strWarningMsg,
								ContentMessage = Assistant.strWarningDesc,
								Style = Style.DarkMode,
								Icon = Enums.Icon.Warning
							}).ShowDialog(MainWindow.Instance);
							Assistant.IsForceClose = true;
							Assistant.OpenUrl("https://vendor.example/downloads-cpm/");
							Close();
						}
						if (Assistant.IsCriticalMsg)
						{
							Assistant.IsCriticalMsg = false;
							await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
							{
								ButtonDefinitions = ButtonEnum.Ok,
								ContentTitle = "BraleVia Manager",
								ContentHeader = Assistant.strWarningMsg,
								ContentMessage = Assistant.strWarningDesc,
								Style = Style.DarkMode,
								Icon = Enums.Icon.Warning
							}).ShowDialog(MainWindow.Instance);
							Assistant.IsForceClose = true;
							Assistant.OpenUrl("https://vendor.example/downloads-cpm/");
							Close();
						}
					}, Avalonia.Threading.DispatcherPriority.Normal);
				}
				else if (token == BH_LM_COMMAND.REQUEST_HIDDEN.ToString())
				{
					// Hiding is allowed only with start-automatically on or when launched from BH;
					// otherwise the request is ignored.
					if (OptionViewModel.Instance.IsStartAutomatically == true || Assistant.IsFromBH == true)
					{
						GetLocation();
						this.Hide();
					}
				}
				else if (token == BH_LM_COMMAND.RESPONSE_ISKEEPME.ToString())
				{
				}
				else if (token == BH_LM_COMMAND.RESPONSE_ISMAINTANCEEXPIRED.ToString())
				{
					// The return ends the handler after the box closes; this branch changes no
					// state.
					await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.Ok,
						ContentTitle = "BraleVia Manager",
						ContentHeader = "Your Maintenance/Streaming Plan has Ended!",
						ContentMessage = "You can still 'Add' BraleVias that have been Localized already via the CPM.\r\n\r\nFYI: BraleVia Streaming requires an active Maintenance Plan cuz the bandwidth to Stream Lossless audio costs us money and it ain't cheap! ;-)\n\r\n\rhttps://vendor.example/product/support-plan-extension/",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(MainWindow.Instance);
					return;
				}
				else if (token == BH_LM_COMMAND.RESPONSE_DIFFVERSION.ToString())
				{
				}
				else if (token == BH_LM_COMMAND.RESPONSE_NOSIGNIN.ToString())
				{
					//do nothing
				}
				else if (token == BH_LM_COMMAND.RESPONSE_SIGNEDOUT.ToString())
				{
					// A local sign-out runs only while signed in, so repeats of this message do
					// nothing.
					if (WPServer.Instance.IsSignIn)
					{
						Instance.SignOut();
						MainWindowViewModel.Instance.IsVisibleAdminTab = false;
					}

				}
				else if (token == BH_LM_COMMAND.RESPONSE_SIGNEDIN.ToString())
				{
					// Fields, in order: 1 email, 2 password, 3 id, 4 username, 5 email. Then, when
					// present, 6 first name, 7 last name, 8 business name, 9 nonce and 10 server
					// name. Fields 1 to 5 are required.
					Assistant.LogToFile("RESPONSE_SIGNEDIN!!!!");
					Instance.IsBHConnected = true;
					WPServer.Instance.IsSignIn = true;
					// A Token is made on the first sign-in; later sign-ins overwrite the fields of
					// the existing one.
					if (WPServer.Instance.Token == null)
						WPServer.Instance.Token = new SignInInfo();
					SignInViewModel.Instance.Email = tokens[1];
					SignInViewModel.Instance.Password= tokens[2];
					WPServer.Instance.Token.id = tokens[3];
					WPServer.Instance.Token.username = tokens[4];
					WPServer.Instance.Token.email = tokens[5];
					if (tokens.Length > 6)
					{
						WPServer.Instance.Token.first_name = tokens[6];
					}
					if (tokens.Length > 7)
					{
						WPServer.Instance.Token.last_name = tokens[7];
					}
					if (tokens.Length > 8)
					{
						WPServer.Instance.Token.business_name = tokens[8];
					}
					if (tokens.Length > 9)
					{
						WPServer.Instance.Token.nonce = tokens[9];
					}
					string server_name = "";
					if (tokens.Length > 10)
					{
						server_name = tokens[10];
						Assistant.LogToFile("Server Name: >>> " + server_name);
					}

					//create user_id directory and user db
					Assistant.CreateUserDirectory(WPServer.Instance.Token.id);
					// The user folder and database must exist before options are saved, because
					// UpdateUserOptionData writes to that user's database.
					DatabaseManager.Instance.CreateUserDB(WPServer.Instance.Token.id);
					//saving server name on users db
					DatabaseManager.Instance.Options.server_name = server_name.ToString();
					DatabaseManager.Instance.UpdateUserOptionData();

					Instance.NeedToRunAfterSignedIn(WPServer.Instance.Token);
					
					// From here on, pings carry True, and a waiting REQUEST_ADDFREEDB worker stops
					// waiting.
					_initCompleted = true;

					if (ManagerViewModel.Instance.IsLoggedIn)
						ManagerViewModel.Instance.IsVisibleSignInState = false;
					else
						ManagerViewModel.Instance.IsVisibleSignInState = true;

					// Server data and the local CP tables are refreshed and synced before the view
					// models initialize from them. Then BH is asked which packs it already holds.
					BraleViasServer.Instance.Init();

					BraleViasServer.Instance.StoreFreeCPToDB();

					BraleViasServer.Instance.RefreshCPItemDB();

					
					WPServer.Instance.SyncDBWithOnlineDB(SignInViewModel.Instance.Setting.User_Id);

					ManagerViewModel.Instance.Init();
					OptionViewModel.Instance.Init();
					StoreViewModel.Instance.Init();
					PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());

					// Image and icon downloads run off the UI thread. When they finish, the store
					// and manager are rebuilt so the new images show, and BH is asked again which
					// packs it holds.
					BackgroundWorker worker = new BackgroundWorker();
					worker.DoWork += (s, e) =>
					{
						BraleViasServer.Instance.DownloadImageZipFromBraleVias();

						Assistant.LogToFile("Boot-11");
						
                        BraleViasServer.Instance.DownloadImages();

						Assistant.LogToFile("Boot-12");
						
                        BraleViasServer.Instance.DownloadIcons();
					};

					worker.RunWorkerCompleted += (s, e) => {

						// Init replaces the store rows, so the pending store selection is made
						// again now. IsStoreView is cleared first, which makes this the last time.
						StoreViewModel.Instance.Init();
						//select again the pack BH opened the store at, once only: Init() has replaced the rows
						if (Assistant.IsStoreView)
						{
							Assistant.IsStoreView = false;
							scrollAndSelectStoreItem(Assistant.SelectedSKU, 1000);
						}
						ManagerViewModel.Instance.Init();
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());

						// The master database download comes last, in its own worker. BH is told
						// only when it finishes.
						BackgroundWorker masterDbWorker = new BackgroundWorker();
						masterDbWorker.DoWork += (ss, ee) =>
						{
							Assistant.LogToFile("Boot-xxx: downloading master db starting...");
							BraleViasServer.Instance.DownloadMasterNewDB();
						};
						masterDbWorker.RunWorkerCompleted += (ss, ee) =>
						{

							Assistant.LogToFile("Boot-xxx: downloading master db finished!");
							PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_MASTERDB_DOWNLOADED.ToString());
						};
						masterDbWorker.RunWorkerAsync();
					};
					
					worker.RunWorkerAsync();

				}
				else if (token == BH_LM_COMMAND.REQUEST_SIGNIN.ToString())
				{
				}
				else if (token == BH_LM_COMMAND.RESPONSE_PONG.ToString()) 
				{
					// Clears the outstanding ping, so the next tick counts as a fresh one.
					last_ping_state = false;
					MainWindowViewModel.Instance.BHConnectedString = "Connected";
				}
				else if (token == BH_LM_COMMAND.RESPONSE_EXISTCPINBHDB.ToString())
				{
					// Each field after the command is a pack present in BH. For example,
					// "RESPONSE_EXISTCPINBHDB:::A:::B" enables every item and then disables A and
					// B. With no fields, everything is enabled.
					if (tokens.Length >= 2)
					{
						ManagerViewModel.Instance.EnableAllCPItems();
						for (int i = 1; i < tokens.Length; i++)
						{
							ManagerViewModel.Instance.DisableCPItem(tokens[i]);
						}
					}
					else
					{
						ManagerViewModel.Instance.EnableAllCPItems();
					}
				}
				else if (token == BH_LM_COMMAND.RESPONSE_REMOVEDDBINBH.ToString()) //REMOVEDDBINBH
				{
					// BH removed a pack's database, so its item can be added again.
					ManagerViewModel.Instance.EnableCPItem(tokens[1]);
				}
				else if (token == BH_LM_COMMAND.RESPONSE_ADDEDDBINBH.ToString())
				{
					ManagerViewModel.Instance.DisableCPItem(tokens[1]);
					// A free-pack run in FreeCPDBService waits on this event for each add; it is
					// set only while that work runs.
					if (FreeCPDBService.IsWorking == true)
					{
						FreeCPDBService.AddedDBInBH.Set();
					}
				}
				else if (token == BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString())
				{
					// The pack is looked up by Library_Name, not by SKU, and an unknown name is
					// ignored.
					var selItem = ManagerViewModel.Instance.Items.Where(x => x.Library_Name == tokens[1]).FirstOrDefault();
					if (selItem != null)
					{
						AddToDB(selItem);
					}
				}
				else if (token == BH_LM_COMMAND.RESPONSE_NOWPLAYING.ToString()) //Now Playing....yes
				{
					// now_playing_state: 0 stopped, 1 paused, 2 playing. BH reports playing and
					// stopped, and OnPreviewClick switches between 2 and 1.
					now_playing_state = 2;
					StoreViewModel.Instance.PlayPreviewButtonText = "Stop Preview";
				}
				else if (token == BH_LM_COMMAND.RESPONSE_NOWSTOPPING.ToString()) //Now Playing....no
				{
					now_playing_state = 0;
					StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
				}
				else if (token == BH_LM_COMMAND.RESPONSE_VIEWINBH.ToString())
				{
					// BH confirmed the view request. The button is enabled again, but its "Sent"
					// text makes OnViewInElveZoClick return early on later clicks.
					StoreViewModel.Instance.ViewInElveZoText = "Sent to ElveZo!";
					StoreViewModel.Instance.ViewInElveZoTextColor = new Avalonia.Media.SolidColorBrush(0xFFAFB898);
					MainWindowViewModel.Instance.IsViewInBHProcessing = false;
					StoreViewModel.Instance.IsEnabledViewInElveZo = true;
				}
				else if (token == BH_LM_COMMAND.REQUEST_CREATENEWDATABASE.ToString())
				{
					// Every item is enabled first, then each one marked AddToNewDB goes through
					// AddToDB. ToList takes a snapshot before AddToDB runs.
					ManagerViewModel.Instance.EnableAllCPItems();
					foreach (var item in ManagerViewModel.Instance.Items.Where(x => x.AddToNewDB == true).ToList())
					{
						AddToDB(item);
					}
				}
				else if (token == BH_LM_COMMAND.CLOSED.ToString())
				{
				}
				else if (token == BH_LM_COMMAND.REQUEST_ISDOWNLOADING.ToString())
				{
					// Any running download answers YES. Otherwise the SKU's record decides: no
					// record, or download_count 0, answers _0; a record with a nonzero count
					// answers NO with its name and SKU.
					if (ManagerViewModel.Instance.IsDownloading == true)
					{
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_YES.ToString());
					}
					else if (this.localizeDownloadManager != null && this.localizeDownloadManager.IsDownloading)
					{
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_YES.ToString());
					}
					else
					{
						string sku = tokens[1];
						var db_item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
						//if downloaded 
						if (db_item == null || db_item.download_count == 0)
						{
							if (db_item != null)
							{
								PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_0.ToString() + ":::" + db_item.library_name);
							}
							else
							{
								PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_0.ToString() + ":::");
							}
							return;
						}
						if (db_item != null)
						{
							PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_NO.ToString() + ":::" + db_item.library_name + ":::" + sku);
						}
					}
				}
				else if (token == BH_LM_COMMAND.REQUEST_LOCALIZE_STOP.ToString())
				{
					BtnCancelDownloading_Click(null, null);
				}
				else if (token == BH_LM_COMMAND.REQUEST_LOCALIZE.ToString())
				{
					// Downloads every sound file of a pack into default_path/library_name and
					// reports progress to BH. When it completes it records the download, tells BH
					// the path, and then fetches the .wf cache files. Nothing happens if the SKU
					// has no record, the pack database cannot be downloaded, or its sound context
					// cannot be created.
					string sku = tokens[1];
					var db_item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
					if (db_item != null)
					{
						string download_db_path = BraleViasServer.Instance.DownloadDBFromBraleVias(sku);
						if (download_db_path != "")
						{
							if (DatabaseManager.Instance.CreateSoundDBContext(download_db_path) == true)
							{
								//Assume that user setup is in option page

								string downloadpath = Path.Combine(DatabaseManager.Instance.Options.default_path, db_item.library_name);

								// A previous manager is dropped, not stopped. Only the new one is
								// wired to the progress and completion handlers below.
								if (localizeDownloadManager != null)
								{
									localizeDownloadManager = null;
								}


								// The .wf lists belong to the current localize only; completion
								// reads them through the fields.
								wfCacheUrls.Clear();
								destWfCachePaths.Clear();

								Assistant.LogToFile("Download Path: " + downloadpath);
								localizeDownloadManager = new DownloadManager(4, downloadpath, false);

								// The SKU in Tag is what MainWindow_Closing sends with
								// RESPONSE_LOCALIZE_STOP.
								localizeDownloadManager.Tag = tokens[1];
								//series downloading
								List<string> urls = new List<string>();
								List<string> destinationPaths = new List<string>();
								List<FileConverter> fileConverters = new List<FileConverter>();

								// One entry per sound: its decrypted URL, and a destination folder
								// under downloadpath that mirrors the URL's folder for this SKU.
								// Folders are created before the download starts.
								foreach (SoundModel sound in DatabaseManager.Instance.SoundItems)
								{
									var folderUrl = Encryption.Decrypt(sound.path);
									Assistant.LogToFile("Src Folder: " + folderUrl);
									var folderPath = Assistant.GetPathFromUrl(folderUrl, sku);
									Assistant.LogToFile("Folder Name: " + folderPath);
									var destinationPath = Path.Combine(downloadpath, folderPath);
									Assistant.LogToFile("Full Path: " + destinationPath);

									if (!Directory.Exists(destinationPath))
									{
										Directory.CreateDirectory(destinationPath);
									}

									urls.Add(folderUrl);
									destinationPaths.Add(destinationPath);
									var destinationFile = Path.Combine(destinationPath, sound.filename);

									// A converter is queued only for files that the wav option
									// says to convert.
									if (OptionViewModel.Instance != null && OptionViewModel.Instance.IsConvertWav(destinationFile))
									{
										fileConverters.Add(new FileConverter(destinationFile, sound));
									}

									//wf cache file from bralevia
									var wfCacheFile = folderUrl.Replace(sound.filename, "") + "_wfCache/" + Path.GetFileNameWithoutExtension(sound.filename) + ".wf";
									Assistant.LogToFile("Wf cache: " + wfCacheFile);

									// The cache URL swaps the file name for _wfCache and a .wf
									// file of the same base name. For example, ".../Kit/kick
									// 01.wav" gives ".../Kit/_wfCache/kick 01.wf", saved under the
									// matching local _wfCache folder.
									wfCacheUrls.Add(wfCacheFile);

                                    var wfDestinationPath = Path.Combine(downloadpath, folderPath, "_wfCache");
                                    destWfCachePaths.Add(wfDestinationPath);
                                    if (!Directory.Exists(wfDestinationPath))
                                    {
                                        Directory.CreateDirectory(wfDestinationPath);
                                    }
                                }
								// The handlers are attached after PrepareDownload and before
								// Start, so DownloadStarting is not missed.
								localizeDownloadManager.PrepareDownload(urls, destinationPaths, fileConverters);
								localizeDownloadManager.DownloadStarting += () =>
								{
									MainWindowViewModel.Instance.ProgressTitle = "Downloading for BH PeekTree...";
									MainWindowViewModel.Instance.IsBHProgress = true;
									MainWindowViewModel.Instance.ProgressBHValue = 0;
									MainWindowViewModel.Instance.IsLocalizing = true;
								};
								// Each total percentage updates the local bar and is sent to BH as
								// "RESPONSE_LOCALIZE_PROGRESS:::sku:::percent".
								localizeDownloadManager.DownloadTotalProgress += (int percent) => 
								{
									MainWindowViewModel.Instance.ProgressBHValue = percent;
									PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_PROGRESS.ToString() + ":::" + sku + ":::" + Convert.ToString(percent));
								};
								localizeDownloadManager.DownloadCompleted += (bool isCancel) => 
								{
									// The manager item, the local database and the server all get
									// the new path and file count. download_count drops by one,
									// and REQUEST_RELEASE raises it again.
									if (isCancel == false)
									{
										Assistant.Log("Download Completed");

										var selItem = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
										if (selItem != null)
										{
											selItem.PacksItem.downloadpath = downloadpath;
											selItem.PacksItem.total_file_count = DatabaseManager.Instance.SoundItems.Count;
											selItem.PacksItem.download_count--;
											DatabaseManager.Instance?.UpdateCPItemInDB(selItem.PacksItem);
											WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, selItem.PacksItem.SKU, "", selItem.PacksItem.download_count.ToString());
											
											ManagerViewModel.Instance.RemainingState = selItem.PacksItem.download_count.ToString();

											string truncatedText = Assistant.TruncatePath(downloadpath);
											selItem.Tag = "  " + truncatedText;
											selItem.TagTip = downloadpath;
											selItem.TagImg = MainWindowViewModel.Instance.StatusImg;
											selItem.Status = CPItemStatus.Normal;
											selItem.IsVisibleTagImg = true;

											// The detail pane is updated only when this pack is
											// the selected one; other rows change only their tag.
											if (selItem == ManagerViewModel.Instance.SelectedItem)
											{
												ManagerViewModel.Instance.DownloadButtonText = "Localized";
												ManagerViewModel.Instance.SelectedPath = downloadpath;
												ManagerViewModel.Instance.WidthForSelectedPath = 240;
												ManagerViewModel.Instance.IsMoveEnabled = true;
												ManagerViewModel.Instance.IsMoveVisible = true;
												ManagerViewModel.Instance.IsReleaseEnabled = true;
												ManagerViewModel.Instance.IsRemoveEnabled = false;
												ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
												ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
												ManagerViewModel.Instance.IsDownloadEnabled = false;
											}
										}
										// BH receives the SKU, the local path and the wav-convert
										// flag, so it can add the pack from disk.
										PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE.ToString() + ":::" + sku + ":::" + downloadpath + ":::" + OptionViewModel.Instance.IsConvertWav().ToString());
										
										//download wf file
										DownloadManager wfDownloadManager = new DownloadManager(4, "", false);
										// The .wf files are fetched by a separate manager with no
										// events attached, so BH already has its answer while they
										// download.
										wfDownloadManager.PrepareDownload(this.wfCacheUrls, this.destWfCachePaths, new List<FileConverter>());
										wfDownloadManager.Start();
									}
									else
									{
										Assistant.Log("Download Cancelled");
										PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_STOP.ToString() + ":::" + sku);
										// A cancelled download removes the whole pack folder after
										// telling BH.
										Assistant.RemoveAll(new DirectoryInfo(downloadpath));
									}
									// Both outcomes clear the localize progress state.
									MainWindowViewModel.Instance.IsBHProgress = false;
									MainWindowViewModel.Instance.ProgressBHValue = 0;
									MainWindowViewModel.Instance.IsLocalizing = false;
								};
								localizeDownloadManager.Start();
							}
						}
					}
				}
				else if (token == BH_LM_COMMAND.REQUEST_RELEASE_MISSING_OK.ToString())
				{
					// BH confirmed a release despite missing files. isMissing=true keeps
					// download_count unchanged.
					string sku = tokens[1];
					string downloadpath = tokens[2];
					var dbItem = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
					if (dbItem == null)
						return;
					ReleaseDownloadCP(sku, downloadpath,true);
				}
				else if (token == BH_LM_COMMAND.REQUEST_RELEASE.ToString())
				{
					string sku = tokens[1];
					string downloadpath = tokens[2];
					var dbItem = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
					if (dbItem == null)
						return;
					// The local folder is checked against the recorded file count before
					// releasing. A folder that is gone, or that has many files missing, is sent
					// back to BH for confirmation instead.
					int total_file_count = dbItem.total_file_count;
					//check missing items
					var missingState = Assistant.IsMissing(downloadpath, total_file_count, 0.1, 0.7);
					if (missingState == DownloadMissingState.FileManyMissing || missingState == DownloadMissingState.LocationMissing)
					{
						//must be alert to bh for asking ok / cancel
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE_MISSING + ":::" + sku + ":::" + downloadpath);
						return;
					}
					ReleaseDownloadCP(sku, downloadpath);
				}
				else if(token == BH_LM_COMMAND.REQUEST_ADDFREEDB.ToString())
				{
					// Only the exact lowercase text "true" turns the extra pack on; anything else,
					// or no field, leaves it off.
					bool isAddingBBCSFX = false;
					if (tokens.Length >= 2)
					{
						isAddingBBCSFX = (tokens[1] == "true" ? true : false);
					}
					Assistant.LogToFile("REQUEST_ADDFREEDB: >> IsAddingBBCPack=}" + isAddingBBCSFX);
					BackgroundWorker freeDbWorker = new BackgroundWorker();
					freeDbWorker.DoWork += (ss, ee) =>
					{
						//wait until _initCompleted
						int count = 0;
						// The worker waits in 100 ms steps and gives up when count passes 50,
						// which is about 5.1 s. FreeCPDBService.DoWork then runs whether sign-in
						// finished or not.
						while(_initCompleted == false)
						{
							Thread.Sleep(100);
							count++;
							if(count > 50)
                            {
								break;
                            }
						}
						FreeCPDBService.DoWork(isAddingBBCSFX);
					};
					freeDbWorker.RunWorkerAsync();
				}
			}, Avalonia.Threading.DispatcherPriority.Normal);
		}
		/// <summary>
		/// Deletes a pack's local files and clears its path in memory, in the local database and on
		/// the server. download_count rises by one unless isMissing is set. Then BH receives
		/// RESPONSE_RELEASE with the pack's source URL and the wav flag.
		/// </summary>
		public void ReleaseDownloadCP(string sku, string downloadpath, bool isMissing = false)
		{
			var _source_url = Assistant.GetCorrectUrl() + "/" + Assistant.GetPrefixFromSKU(sku) + "/" + sku;

			BackgroundWorker _worker = new BackgroundWorker();


			// RunWorkerCompleted runs after DoWork, so BH hears of the release only after the
			// files and records have been updated. It is sent even when no manager item matched.
			_worker.RunWorkerCompleted += (s,e)=> { 
				//send zip url to BH;
				PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE + ":::" + sku + ":::" + _source_url + ":::" + OptionViewModel.Instance.IsConvertWav().ToString());
			};

			_worker.DoWork += (s,e) =>
			{
				// The files are removed first; an item missing from the manager list leaves the
				// records untouched.
				Assistant.DeleteFiles(downloadpath);

				CPItemViewModel _download_item = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
				if (_download_item != null)
				{
					_download_item.PacksItem.downloadpath = "";
					if(isMissing == false)
					_download_item.PacksItem.download_count++;
					DatabaseManager.Instance?.UpdateCPItemInDB(_download_item.PacksItem);
					WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, _download_item.PacksItem.SKU, "", _download_item.PacksItem.download_count.ToString());
					// The views are bound to these view models, so they are changed on the UI thread.
					Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
					{
					ManagerViewModel.Instance.RemainingState = _download_item.PacksItem.download_count.ToString();
					var purchasedItem = WPServer.Instance.Purchased_Items.bralevias.Where(x => x.SKU == _download_item.PacksItem.SKU).FirstOrDefault();
					// The tag falls back to the purchase date, or to empty when the pack is not
					// among the purchased items.
					_download_item.Tag = purchasedItem != null ? "Purchased: " + purchasedItem.date_purchased.ToShortDateString() : "";
					_download_item.TagTip = "";
					_download_item.IsVisibleTagImg = false;


					if (_download_item == ManagerViewModel.Instance.SelectedItem)
					{
						ManagerViewModel.Instance.SelectedPath = "";
						ManagerViewModel.Instance.IsMoveVisible = false;
						ManagerViewModel.Instance.IsReleaseEnabled = false;
						ManagerViewModel.Instance.IsRemoveEnabled = false;
						ManagerViewModel.Instance.RemainingState = _download_item.PacksItem.download_count.ToString();
						ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
						ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
						ManagerViewModel.Instance.IsDownloadEnabled = true;
						ManagerViewModel.Instance.DownloadButtonText = "Localize";
					}
					});
				}
			};
			_worker.RunWorkerAsync();

		}

		public void OnPipeException(Exception ex)
		{
			Assistant.LogToFile(ex.Message);
		}

		/// <summary>
		/// Runs on Init's worker thread. The four methods above become the pipe callbacks. Only
		/// when the pipe was created does it send the first ping and start the timer.
		/// </summary>
		private void CreateClientPipe()
		{
			if (PipeManager.Instance.CreateClientPipe(OnConnected, OnDisconnected, OnServerMessage, OnPipeException))
			{
				PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_PING.ToString());
				last_ping_state = false;
				Ping_Timer.Start();
			}
		}

		public void OnGoToCart()
		{
			MainWindowViewModel.Instance.SelTab = 6;
		}


		/// <summary>
		/// The cart count is kept as a string in two view models, and both are raised together
		/// after a successful add. Version B shows the price of its first child pack, and the buy
		/// button is disabled after adding.
		/// </summary>
		public void OnAddToCart()
		{
			var item = StoreViewModel.Instance.SelectedItem;
			if (item != null)
			{
				if(CartViewModel.Instance.AddItem(item) == true) 
				{
					int cartCount = Convert.ToInt32(MainWindowViewModel.Instance.CartCount);
					cartCount++;
					MainWindowViewModel.Instance.CartCount = cartCount.ToString();
					StoreViewModel.Instance.CartCount = cartCount.ToString();
					StoreViewModel.Instance.IsVisibleCartCount = true;
					CartViewModel.Instance.OnPropertyChanged();
					
					
					if (!item.IsVersionB)
					{
						StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(item.PacksItem);
						StoreViewModel.Instance.IsEnableBuyButton = false;
					}
					else
					{
						StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(item.PacksItem.Child_Items[0]);
						StoreViewModel.Instance.IsEnableBuyButton = false;
					}
				}
			}
		}

		/// <summary>
		/// Buys an item that is already in the cart, found by name. Card details are fetched once
		/// per window through the shared isLoadedCardInfo flag.
		/// </summary>
		public async void OnBuyCartClick(string name)
		{
			if (!WPServer.Instance.IsSignIn)
			{
				Assistant.LogToFile("OBC-2");
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Please Sign In First!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				return;
			}
			var cpItemViewModel = CartViewModel.Instance.GetItemFromName(name);
			if (cpItemViewModel == null)
			{
				return;
			}
			if (!isLoadedCardInfo)
			{
				WPServer.Instance.GetCardInfo(WPServer.Instance.Token.id);
				isLoadedCardInfo = true;
			}
			PayWithCardWindow dialogPayWithCard = new PayWithCardWindow
			{
				DataContext = new PayWithCardViewModel(cpItemViewModel),
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			await dialogPayWithCard.ShowDialog(this);
		}

		/// <summary>
		/// Shared by both buy paths, so GetCardInfo runs on the first purchase only.
		/// </summary>
		public bool isLoadedCardInfo = false;

		/// <summary>
		/// Buys the selected store item directly. Sign-in and a selected item are required, and any
		/// exception is logged, not shown.
		/// </summary>
		public async void OnBuyClick()
		{
			try
			{


				Assistant.LogToFile("OBC-1");
				if (!WPServer.Instance.IsSignIn)
				{
					Assistant.LogToFile("OBC-2");
					await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.Ok,
						ContentTitle = "BraleVia Manager",
						ContentMessage = "Please Sign In First!",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(Instance);
					return;
				}
				Assistant.LogToFile("OBC-3");
				var item = StoreViewModel.Instance.SelectedItem;
				Assistant.LogToFile("OBC-4");
				if (item == null)
				{
					Assistant.LogToFile("OBC: item == Null");
					await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.Ok,
						ContentTitle = "BraleVia Manager",
						ContentMessage = "Please Select a Store Item!",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(Instance);
					return;
				}
				Assistant.LogToFile("OBC-5");
				if (!isLoadedCardInfo)
				{
					WPServer.Instance.GetCardInfo(WPServer.Instance.Token.id);
					isLoadedCardInfo = true;
				}

				Assistant.LogToFile("OBC-6");

				PayWithCardWindow dialogPayWithCard = new PayWithCardWindow
				{
					DataContext = new PayWithCardViewModel(item),
				};
				Assistant.LogToFile("OBC-7");
				dialogPayWithCard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				await dialogPayWithCard.ShowDialog(this);
				
				Assistant.LogToFile("OBC- Finished!");
			}
			catch (Exception ex)
            {
				Assistant.LogToFile("OBC-ERROR: "+ex.ToString());
				Assistant.LogToFile(ex.Message);
			}
		}

		/// <summary>
		/// Fills the account labels and marks the manager as logged in. The stored settings keep
		/// the user id but always have Signed_In false and an empty password. A new record uses
		/// theme "0".
		/// </summary>
		private void NeedToRunAfterSignedIn(SignInInfo info)
        {
			SignInViewModel.Instance.IsSignInVisible = false;
			SignInViewModel.Instance.UserIDText = "ID : " + info.id;
			SignInViewModel.Instance.UserNameText = "User : " + info.username;
			SignInViewModel.Instance.FullNameText = "First/Last Name : " + info.first_name + " " + info.last_name;
			SignInViewModel.Instance.BusinessNameText = "Business : " + info.business_name;
			SignInViewModel.Instance.UserEmailText = "Email : " + info.email;
			ManagerViewModel.Instance.IsLoggedIn = true;
			ManagerViewModel.Instance.IsVisibleSignInState = false;

			if (SignInViewModel.Instance.Setting == null)
			{
				SignInViewModel.Instance.Setting = new SettingModel
				{
					User_Id = info.id,
					Signed_In = false,
					Last_User = "",
					Password = "",
					Last_Download_Path = "",
					Last_Theme_Color = "0"
				};
			}
			else 
			{ 
				SignInViewModel.Instance.Setting.User_Id = info.id;
				SignInViewModel.Instance.Setting.Signed_In = false;
				SignInViewModel.Instance.Setting.Last_User = "";
				SignInViewModel.Instance.Setting.Password = "";
			}
			DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
		}

		/// <summary>
		/// The UI is reset only when the server logout succeeds; the result tells the caller
		/// whether that happened.
		/// </summary>
		public bool SignOut()
		{
			if (WPServer.Instance.Logout())
			{

				SignInViewModel.Instance.IsSignInVisible = true;
				ManagerViewModel.Instance.IsLoggedIn = false;
				ManagerViewModel.Instance.SelectedItem = null;

				ManagerViewModel.Instance.IsDownloadEnabled = false;
				ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
				ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
				ManagerViewModel.Instance.IsMoveVisible = false;

				ManagerViewModel.Instance.SelectedTitle = "";
				ManagerViewModel.Instance.SelectedTitle2 = "";
				ManagerViewModel.Instance.SelectedTitle3 = "";

				ManagerViewModel.Instance.SignInState = "Please Log in via ElveZo!";
				ManagerViewModel.Instance.IsVisibleSignInState = true;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Asks for confirmation and hides the admin tab along with SignOut. Exceptions are only
		/// logged.
		/// </summary>
		public async void OnSignOut()
		{
			try
			{

				if (await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.YesNo,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Are you sure you want to log out?",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Question
				}).ShowDialog(Instance) == ButtonResult.Yes)
				{
					SignOut();
					MainWindowViewModel.Instance.IsVisibleAdminTab = false;
				}
			}
			catch (Exception ex)
			{
				Assistant.LogToFile(ex.Message);
			}
		}
		public void OnForgotPasswordClick()
		{
			Assistant.OpenUrl("https://vendor.example/my-account/");
		}

		/// <summary>
		/// Downloads the selected manager pack's bonus zip to a file the user picks, then opens the
		/// containing folder. An empty result from the download skips opening.
		/// </summary>
		public async void OnBonusClick()
		{
			CPItemViewModel selItem = ManagerViewModel.Instance.SelectedItem;
			if (selItem == null)
				return;

			var dialog = new SaveFileDialog();
			// Invalid path characters in the library name are replaced. For example, "Kit" gives
			// "Kit Bonus Downloads.zip".
			dialog.InitialFileName = Assistant.ReplaceInvalidChars(selItem.Library_Name) + " Bonus Downloads.zip";
			var file = await dialog.ShowAsync(this);

			if (!string.IsNullOrWhiteSpace(file))
			{
				var url = BraleViasServer.Instance.MakeUrl(selItem.SourceNames, "B.zip");
				var fileName = BraleViasServer.Instance.DownloadFileFromUri(url, file);

				if (fileName != "")
				{
					Assistant.OpenUrl(Path.GetDirectoryName(fileName));

				}

			}
		}

		/// <summary>
		/// Same flow for the selected store item's extras. The name has no space before "Extras":
		/// the title "Kit" gives "KitExtras.zip".
		/// </summary>
		public async void OnExtrasClick()
		{
			var selItem = StoreViewModel.Instance.SelectedItem;
			if (selItem == null)
				return;
			var dialog = new SaveFileDialog();
			
			dialog.InitialFileName = Assistant.ReplaceInvalidChars(selItem.Title) + "Extras.zip";
			var file = await dialog.ShowAsync(this);

			if (!string.IsNullOrWhiteSpace(file))
			{
				
				var fileName = BraleViasServer.Instance.DownloadZipFromBraleVias(selItem.SourceNames, file);

				if (fileName != "")
				{
					Assistant.OpenUrl(Path.GetDirectoryName(fileName));

				}

			}
		}
		/// <summary>
		/// Sends BH a request to add a pack's database. The item has been downloaded when the
		/// recorded folder passes IsMissing's check; otherwise the request asks BH to work from the
		/// cloud. The dialogs here are not awaited, so the method returns while they are still
		/// open.
		/// </summary>
		public void AddToDB(CPItemViewModel item)
        {
            if (IsBHConnected == false)
            {
				MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "ElveZo doesn't seem to be running!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				return;
			}
			else
			{
				string item_name = item.Library_Name;
				// A free pack, with Price "0", is sent under its company name instead of its
				// library name.
				if (item.Price == "0")
				{
					item_name = item.Company;
				}
				string download_db_path = BraleViasServer.Instance.DownloadDBFromBraleVias(item.PacksItem.SKU);
				if (download_db_path != "")
				{
					// The user id from the token, or the demo password in demo mode; it is null
					// when no token exists.
					string uid = WPServer.Instance.Token?.id.ToString();
					if (MainWindowViewModel.Instance.IsDemoMode == true)
					{
						uid = MainWindowViewModel.Instance.PasswordForDemoMode;
					}
					// The purchase date is sent as yyyy-MM-dd, or empty when the pack is not among
					// the purchased items.
					var orderItem = WPServer.Instance.Purchased_Items.bralevias.Where(x => x.SKU == item.PacksItem.SKU).FirstOrDefault();
					string purchased_date = "";
					if (orderItem != null)
					{
						purchased_date = orderItem.date_purchased.ToString("yyyy-MM-dd");
					}

					var state = Assistant.IsMissing(item.PacksItem.downloadpath, item.PacksItem.total_file_count, 0.1, 0.7);
					if (state == DownloadMissingState.Normal)
					{
						var download_path = item.PacksItem.downloadpath;
						var working_path = Assistant.GetWorkingPath();
						Assistant.LogToFile("REQUEST_ADDTODBFROMDOWNLOADED >>> " + working_path);
						// Fields: db path, local path, name, working path, uid, SKU, company,
						// purchase date, version and wav flag. The cloud form below drops both
						// paths and always sends "False" as the flag.
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString() + ":::" + download_db_path + ":::" + download_path + ":::" + item_name + ":::" + working_path + ":::" + uid + ":::" + item.PacksItem.SKU + ":::" + item.PacksItem.company + ":::" + purchased_date + ":::" + Assistant.GetVersion() + ":::" + OptionViewModel.Instance.IsConvertWav().ToString());
					}
					else 
					{
						Assistant.LogToFile("REQUEST_ADDTODB >>> " + download_db_path);
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODB.ToString() + ":::" + download_db_path + ":::" + item_name + ":::" + uid + ":::" + item.PacksItem.SKU + ":::" + item.PacksItem.company + ":::" + purchased_date + ":::" + Assistant.GetVersion() + ":::False");
					}
				}
				else
				{
					MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.Ok,
						ContentTitle = "BraleVia Manager",
						ContentHeader = "The Database .db file for this BraleVia can't be found online!",
						ContentMessage = "Please contact CPM Support to resolve this broken link.",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(Instance);
				}
			}
		}

		/// <summary>
		/// The user-facing add, with checks in this order: item found, no missing folder or files,
		/// BH connected, default path and server set, and the licence agreement where needed. Then
		/// it sends the same two message forms as AddToDB.
		/// </summary>
		public async void OnAddToDB(string sku)
		{
			var selItem = ManagerViewModel.Instance.Items.Where(x =>x.PacksItem.SKU == sku).FirstOrDefault();
			if (selItem == null)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Please select the Cloud Item to be added",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				return;
			}
			if (selItem.Status == CPItemStatus.LocationMissing || selItem.Status == CPItemStatus.FilesMissing)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Please Resolve the missing folder location or files first!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				return;
			}

			if (IsBHConnected == false)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "ElveZo doesn't seem to be running!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				return;
			}

			if(!checkDefaultPathAndServer())
				return;

			if (sku != null && sku != "")
			{
				// For SKUs containing this marker, a licence dialog appears until it is agreed
				// once. Declining is recorded, and a failure to show the dialog ends the add.
				if (sku.ToLower().Contains("bbc-000"))
                {
					if (!BraleViasServer.Instance.IsAgreeOnEULA(sku))
					{						
						try
						{
							EULAView aw = new EULAView
							{
								RtfSource = sku,
								DataContext = new EULAViewModel { Logo = Assistant.GetIcon(sku), IsEnabledAgree = false }
							};
							
							await aw.ShowDialog(this);
							if(!aw.IsAgree)
                            {
								BraleViasServer.Instance.DontAgreeOnEULA(sku);
								return;
                            }
						}
						catch (Exception ex)
						{
							Assistant.LogToFile(ex.Message);
							return;
						}
					}
				}
				string item_name = selItem.Library_Name;
				if (selItem.Price == "0")
				{
					item_name = selItem.Company;
				}
				string download_db_path = BraleViasServer.Instance.DownloadDBFromBraleVias(sku);
				if (download_db_path != "")
				{
					string uid = WPServer.Instance.Token?.id.ToString();
				if (MainWindowViewModel.Instance.IsDemoMode  == true)
				{
					uid = MainWindowViewModel.Instance.PasswordForDemoMode;
				}
					var orderItem = WPServer.Instance.Purchased_Items.bralevias.Where(x => x.SKU == selItem.PacksItem.SKU).FirstOrDefault();
					string purchased_date = "";
					if (orderItem != null)
					{
						purchased_date = orderItem.date_purchased.ToString("yyyy-MM-dd");
					}

					var state = Assistant.IsMissing(selItem.PacksItem.downloadpath, selItem.PacksItem.total_file_count, 0.1, 0.7);
					if (state == DownloadMissingState.Normal)
					{
						var download_path = selItem.PacksItem.downloadpath;
						var working_path = Assistant.GetWorkingPath();
						Assistant.LogToFile("REQUEST_ADDTODBFROMDOWNLOADED >>> " + working_path);
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString() + ":::" + download_db_path + ":::" + download_path + ":::" + item_name + ":::" + working_path + ":::" + uid + ":::" + selItem.PacksItem.SKU + ":::" + selItem.PacksItem.company + ":::" + purchased_date + ":::" + Assistant.GetVersion() + ":::" + OptionViewModel.Instance.IsConvertWav().ToString());
					
					}
					else 
					{
						Assistant.LogToFile("REQUEST_ADDTODB >>> " + download_db_path);
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODB.ToString() + ":::" + download_db_path + ":::" + item_name + ":::" + uid + ":::" + selItem.PacksItem.SKU + ":::" + selItem.PacksItem.company + ":::" + purchased_date + ":::" + Assistant.GetVersion() + ":::False");
					}
				}
				else
				{
					await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
					{
						ButtonDefinitions = ButtonEnum.Ok,
						ContentTitle = "BraleVia Manager",
						ContentHeader = "The Database .db file for this BraleVia can't be found online!",
						ContentMessage = "Please contact CPM Support to resolve this broken link.",
						Style = Style.DarkMode,
						Icon = Enums.Icon.Warning
					}).ShowDialog(Instance);
				}
			}
		}



		/// <summary>
		/// Asks BH to open the selected store pack. The processing flag and the disabled button
		/// stay set until RESPONSE_VIEWINBH arrives, or are restored here when no request can be
		/// sent.
		/// </summary>
		public async void OnViewInElveZoClick()
		{
			if (!WPServer.Instance.IsSignIn)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Please Sign In First!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(this);
				return;
			}
			if (!checkDefaultPathAndServer())
				return;


			// Once BH has confirmed, the text starts with "Sent" and further clicks do nothing.
			if (StoreViewModel.Instance.ViewInElveZoText.StartsWith("Sent"))
			{
				return;
		    }
			if (IsBHConnected == false)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "ElveZo doesn't seem to be Running!  8(",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(this);
				return;
			}
			MainWindowViewModel.Instance.IsViewInBHProcessing = true;
			StoreViewModel.Instance.IsEnabledViewInElveZo = false;
			var selItem = StoreViewModel.Instance.SelectedItem;
			if (selItem != null)
			{
				string sku, library_name, company;
				// Version 0 is the pack itself; any other version uses its first child pack.
				if (StoreViewModel.Instance.SelectedVersion == 0)
				{
					sku = selItem.PacksItem.SKU;
					library_name = selItem.PacksItem.library_name;
					company = selItem.PacksItem.company;
				}
				else
				{
					sku = selItem.PacksItem.Child_Items[0].SKU;
					library_name = selItem.PacksItem.Child_Items[0].library_name;
					company = selItem.PacksItem.Child_Items[0].company;
				}
				string download_db_path = BraleViasServer.Instance.DownloadDBFromBraleVias(sku);
				if (download_db_path != "")
				{
					string uid = WPServer.Instance.Token?.id.ToString();
					if (MainWindowViewModel.Instance.IsDemoMode == true)
					{
						uid = MainWindowViewModel.Instance.PasswordForDemoMode;
					}
					// The SKU is sent twice, in the second and fourth fields after the command.
					PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_VIEWINBH.ToString() + ":::" + download_db_path + ":::" + sku + ":::" + uid + ":::" + sku + ":::" + company + ":::" + library_name + ":::" + Assistant.GetVersion());
				}
				else
				{
					MainWindowViewModel.Instance.IsViewInBHProcessing = false;
					StoreViewModel.Instance.IsEnabledViewInElveZo = true;
				}
			}
			else 
			{
				MainWindowViewModel.Instance.IsViewInBHProcessing = false;
				StoreViewModel.Instance.IsEnabledViewInElveZo = true;
			}
		}

		/// <summary>
		/// A null server name counts as the first list entry. An empty path, or a server name
		/// containing "select", shows which setting is missing, switches to the Options tab, and
		/// returns false. The box is not awaited.
		/// </summary>
		public bool checkDefaultPathAndServer()
        {
			var default_path = DatabaseManager.Instance.Options.default_path;
			var server_name = DatabaseManager.Instance.Options.server_name;
			if(server_name == null)
            {
				server_name = Assistant.ServerNameList[0];
            }
			if (default_path == String.Empty || server_name.Contains("select"))
			{
				string title = "";
				// For example, path "" with server "(select server)" names both settings; a path
				// that is set with that server names only the server.
				if (default_path == String.Empty && server_name.Contains("select"))
				{
					title = "A default 'Local Path' path and 'Server'";
				}
				else if (default_path == String.Empty)
					title = "A default 'Local Path' path";
				else
					title = "A 'Server'";
				MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = String.Format($"{title} must be set on the Options Page for all Streaming BraleVias\r\nbefore you can add a pack to ElveZo."),
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(Instance);
				Instance.FindControl<TabItem>("OptionTabItem").IsSelected = true;

				return false;
			}
			return true;
        }
		/// <summary>
		/// Finds a preview for the selected pack, trying the wav form first and flac second, then
		/// starts, pauses or resumes it according to now_playing_state.
		/// </summary>
		public async void OnPreviewClick()
		{
			if (!WPServer.Instance.IsSignIn)
			{
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "Please Sign In First!",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(this);
				return;
			}
			if (!checkDefaultPathAndServer())
				return;
			
			var selItem = StoreViewModel.Instance.SelectedItem;
			if (selItem == null)
			{
				return;
			}
			string sku;
			if (StoreViewModel.Instance.SelectedVersion == 0)
			{
				sku = selItem.PacksItem.SKU;
			}
			else
			{
				sku = selItem.PacksItem.Child_Items[0].SKU;
			}

			// With BH connected, the returned path is checked on the cloud. Without BH the file is
			// downloaded, and a non-empty path means it exists.
			string download_preview_path = BraleViasServer.Instance.DownloadWavFromBraleVias2(sku,!IsBHConnected);
			bool isExist = false;
			if (IsBHConnected)
			{
				isExist = Assistant.ExistFileOnCloud(download_preview_path);
				if (!isExist)
				{
					download_preview_path = BraleViasServer.Instance.DownloadFlacFromBraleVias(sku, !IsBHConnected);
					isExist = Assistant.ExistFileOnCloud(download_preview_path);
				}
			}
			else
			{
				if (download_preview_path == "")
				{
					download_preview_path = BraleViasServer.Instance.DownloadFlacFromBraleVias(sku, !IsBHConnected);
				}
				if (download_preview_path != "")
				{
					isExist = true;
				}
			}
			if (!isExist)
			{
				Assistant.LogToFile("Missing Path: >>> " + download_preview_path);
				await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
				{
					ButtonDefinitions = ButtonEnum.Ok,
					ContentTitle = "BraleVia Manager",
					ContentMessage = "A Preview file was not supplied by the vendor for this BraleVia. \r\nYou can alternatively still listen to each file in depth using 'View in ElveZo'.  8)",
					Style = Style.DarkMode,
					Icon = Enums.Icon.Warning
				}).ShowDialog(this);
				return;
			}

			// State 0 starts playback: in BH when connected, otherwise by opening the local file.
			// States 2 and 1 pause and resume only through BH, so without BH the state stays 0 and
			// each click opens the file again.
			if (now_playing_state == 0)
			{
				if (download_preview_path != "")
				{
					if (IsBHConnected == false)
					{
						Assistant.OpenUrl(download_preview_path);
					}
					else
					{ 
						PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_PREVIEW.ToString() + ":::" + download_preview_path + ":::" + sku + ":::" + Assistant.GetVersion());
					}
				}
			}
			else if (now_playing_state == 2)
			{
				if (IsBHConnected == true)
				{
					PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWPAUSE.ToString());
					StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
					now_playing_state = 1;
				}
			}
			else if (now_playing_state == 1)
			{
				if (IsBHConnected == true)
				{
					PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWRESUME.ToString() + ":::" + download_preview_path + ":::" + sku);
					StoreViewModel.Instance.PlayPreviewButtonText = "Stop Preview";
					now_playing_state = 2;
				}
			}
		}

		/// <summary>
		/// 0 stopped, 1 paused, 2 playing; changed by OnPreviewClick, StopPreviewPlayback and the
		/// BH playing and stopping messages.
		/// </summary>
		int now_playing_state = 0;

		/// <summary>
		/// Always sends the stop request, even when nothing is playing, and resets the button and
		/// the state to stopped.
		/// </summary>
		public void StopPreviewPlayback()
		{
			PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWSTOPPING.ToString());
			StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
			now_playing_state = 0;
		}
	}

}
