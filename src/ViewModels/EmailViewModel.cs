/*
 * Holds the state of an email form as one shared ReactiveUI view model, whose settable properties
 * notify bound views whenever their value changes.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using ReactiveUI;

namespace PelreRel.ViewModels
{
	public class EmailViewModel : ReactiveObject
	{
		private static EmailViewModel? _Instance = null;
		private Bitmap? _CompanyMarkImage;
		private string _SendButtonText = "Send";
		private string _Title = "";
		private string _To = "";
		/// <summary>
		/// Plain public list kept apart from the To string; adding or removing entries raises no
		/// change notification.
		/// </summary>
		public List<string> To_Emails = new List<string>();
		private string _Library = "";
		private string _LibraryTitle = "Library: ";
		private string _From = "";
		private string _Subject = "";
		private string _Body = "";

		/// <summary>
		/// Created on first read and the same object returned afterwards; the private setter keeps
		/// outside code from replacing it.
		/// </summary>
		public static EmailViewModel Instance
		{
			get
			{
				if (_Instance == null)
				{
					_Instance = new EmailViewModel();
				}
				return _Instance;
			}
			private set => _Instance = value;
		}
		/// <summary>
		/// RaiseAndSetIfChanged raises the change event only when the new value differs, so
		/// assigning the current value triggers no update.
		/// </summary>
		public string SendButtonText { get => _SendButtonText; set => this.RaiseAndSetIfChanged(ref _SendButtonText, value); }

		public string Title { get => _Title; set => this.RaiseAndSetIfChanged(ref _Title, value); }

		public string To { get => _To; set => this.RaiseAndSetIfChanged(ref _To, value); }

		public string Library { get => _Library; set => this.RaiseAndSetIfChanged(ref _Library, value); }

		public string LibraryTitle { get => _LibraryTitle; set => this.RaiseAndSetIfChanged(ref _LibraryTitle, value); }

		public string From { get => _From; set => this.RaiseAndSetIfChanged(ref _From, value); }

		public string Subject { get => _Subject; set => this.RaiseAndSetIfChanged(ref _Subject, value); }

		public string Body { get => _Body; set => this.RaiseAndSetIfChanged(ref _Body, value); }

		/// <summary>
		/// Stays null until a bitmap is assigned.
		/// </summary>
		public Bitmap? CompanyMarkImage { get => _CompanyMarkImage; set => this.RaiseAndSetIfChanged(ref _CompanyMarkImage, value); }
	}
}
