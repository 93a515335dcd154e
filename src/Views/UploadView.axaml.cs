/*
 * Code-behind for a view where the user picks a folder, clears it, or converts WAV files inside it
 * to FLAC. The chosen folder lives in UploadViewModel.Instance.FlacPath, and the text "(not set)"
 * means no folder. The open handler writes that path, the clear handler resets it, and the convert
 * handler reads it. Conversion loads sound records from a database under the folder, matches each
 * WAV file to a record, and hands the record's properties to FlacService.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelreRel.Models;
using PelreRel.Services;
using System;
using System.Reflection;
using PelreRel.ViewModels;
using System.Data;
using System.IO;

namespace PelreRel.Views
{
	public partial class UploadView : UserControl
	{
		public UploadView()
		{
			this.InitializeComponent();

			// Tunnel routing with handledEventsToo lets this handler run even though the Button
			// itself marks pointer presses as handled.
			this.FindControl<Button>("btnOpenFolder").AddHandler(PointerPressedEvent, BtnOpenFolder_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
			this.FindControl<Button>("btnClearFolder").Click += BtnClearFolder_Click;
			this.FindControl<Button>("btnConvertToFlac").Click += BtnConvertToFlac_Click;
		}

		private void BtnConvertToFlac_Click(object sender, RoutedEventArgs e)
        {
			// "(not set)" is the same value the clear handler writes, so conversion does nothing
			// until a real folder is chosen.
			if (UploadViewModel.Instance.FlacPath != "(not set)")
            {
                try
                {
                    var files = Directory.EnumerateFiles(UploadViewModel.Instance.FlacPath, "*.db", SearchOption.AllDirectories);
                    foreach (string dbFile in files)
                    {
                        // A database that fails to open ends the whole run instead of moving on to
                        // the next one.
                        if (!DatabaseManager.Instance.CreateSoundDBContext(dbFile))
                        {
                            Assistant.Log("*** Error: Couldn't open database for " + dbFile);
                            return;
                        }

                        // WAV files are searched under the whole chosen folder, not only beside
                        // the database file.
                        foreach(string waveFile in Directory.EnumerateFiles(UploadViewModel.Instance.FlacPath, "*.wav", SearchOption.AllDirectories))
                        {
                            foreach (var item in DatabaseManager.Instance.SoundItems)
                            {
                                // Only the file name is compared, with exact case, so "sub/x.wav"
                                // matches a record whose filename is "x.wav".
                                if (Path.GetFileName(waveFile) == item.filename)
                                {
                                    DataTable table = new DataTable();
                                    table.Columns.Add("Field");
                                    table.Columns.Add("Value");

                                    // Every public property of SoundModel becomes one Field/Value
                                    // row, with a null value stored as an empty string.
                                    PropertyInfo[] properties = typeof(SoundModel).GetProperties();

                                    foreach (var property in properties)
                                    {
                                        string propertyName = property.Name;
                                        string val = property.GetValue(item, null) == null ? "" : property.GetValue(item, null).ToString();
                                        if (propertyName.Length > 0)
                                        {
                                            DataRow tblRow = table.NewRow();
                                            tblRow["Field"] = propertyName;
                                            tblRow["Value"] = val;
                                            table.Rows.Add(tblRow);
                                        }
                                    }

                                    // Success or failure, the search stops at the first matching
                                    // record, so each WAV file is converted at most once.
                                    if (FlacService.Instance.ConvertWave2Flac(waveFile, table, ""))
                                        break;

                                    Assistant.Log("*** Error: FlacService error " + FlacService.LastError + " for " + waveFile);
                                    break;
                                }
                            }
                        }

                        // Leaves after the first database file, so any other .db files found are
                        // never processed.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the remaining files and is only logged.
                    Assistant.Log("*** Error: " + ex.Message);
                }
            }
        }

		private void BtnClearFolder_Click(object sender, RoutedEventArgs e)
		{
			UploadViewModel.Instance.FlacPath = "(not set)";
		}

		private async void BtnOpenFolder_PointerPressed(object sender, PointerPressedEventArgs e)
		{
			// Releases the pointer capture the press gave the button before the dialog opens.
			e.Pointer.Capture(null);

			var dialog = new OpenFolderDialog();
			string result = await dialog.ShowAsync(MainWindow.Instance);

			// A cancelled dialog leaves the previous FlacPath unchanged.
			if (string.IsNullOrEmpty(result))
				return;

			UploadViewModel.Instance.FlacPath = result;
        }

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
