/*
 * Shows a license agreement in a window and records whether the user accepted it. When the window
 * opens, the first dash-separated segment of RtfSource goes to a download service, and the path it
 * returns is read as RTF text, converted to XML and handed to the viewer control with a measured
 * layout. The scroll handler enables the agree button once the view reaches the bottom after the
 * XML has loaded. Either button closes the window, leaving the choice in IsAgree for the caller to
 * read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Itenso.Rtf;
using Itenso.Rtf.Converter.Xml;
using Itenso.Rtf.Support;
using Avalonia.Controls.Presenters;
using System.Reactive.Disposables;
using PelreRel.Services;

namespace PelreRel.Views
{
    public partial class EULAView : Window
    {
        /// <summary>
        /// Must be set before the window opens, because an empty value makes the open handler
        /// return without loading anything.
        /// </summary>
        public string RtfSource = "";
        /// <summary>
        /// Becomes true only through the agree button, so closing the window any other way leaves
        /// it false.
        /// </summary>
        public bool IsAgree = false;
        
        private readonly Button _btnAgree;
        /// <summary>
        /// Keeps the scroll handler from enabling agreement before RTF-to-XML conversion has
        /// returned.
        /// </summary>
        private bool _isLoadedXML;
        private readonly EULAControl rtfViewer;

        public EULAView()
        {
            InitializeComponent();

            rtfViewer = this.FindControl<EULAControl>("rtfViewer");
            _btnAgree = this.FindControl<Button>("btnAgree");

            _btnAgree.Click += BtnAgree_Click;
            var _btnNoAgree = this.FindControl<Button>("btnNoAgree");
            _btnNoAgree.Click += BtnNoAgree_Click;
            var scrollViewer = this.FindControl<ScrollViewer>("scrollViewer");
            var disposable = new CompositeDisposable();
            var managed = new CompositeDisposable();
            // Captured by both subscriptions, so each new offset is compared with the latest
            // scroll maximum.
            var _verticalHeightMax = 0.0;
            scrollViewer.GetObservable(ScrollViewer.ScrollBarMaximumProperty).Subscribe(newMax => _verticalHeightMax = newMax.Y).DisposeWith(managed);
            scrollViewer.GetObservable(ScrollViewer.OffsetProperty).Subscribe(offset =>
            {
                // Example: with a maximum Y of 800, an offset of 800 gives a difference of 0 and
                // enables the button, while 799.5 does not.
                if (Math.Abs(_verticalHeightMax - offset.Y) <= double.Epsilon && !_btnAgree.IsEnabled && _isLoadedXML)
                    _btnAgree.IsEnabled = true;
            }).DisposeWith(disposable);

            this.Opened += EULAView_Opened;
        }

        private void BtnNoAgree_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.IsAgree = false;
            this.Close();
        }

        private void BtnAgree_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            IsAgree = true;
            this.Close();
        }

        private void EULAView_Opened(object sender, System.EventArgs e)
        {
            try
            {
                if (RtfSource == string.Empty)
                    return;

                _isLoadedXML = false;
                // A value with no dash comes back as its own single part, for example "abc" gives
                // "abc".
                string[] parts = RtfSource.Split('-');
                if (parts.Length == 0)
                    return;

                string serverGuid = parts[0];

                // The returned value is opened as a file path, not used as RTF content.
                var src = BraleViasServer.Instance.DownloadEULAFromBraleVias(serverGuid);

                // first must read the RTF contents
                var rtf = ReadDefaultRtf(src);
                // and now convert the RTF to XML
                string xml = ToXml(rtf);
                // ToXml returns an empty string instead of throwing when conversion fails, so this
                // flag is also set for empty XML.
                _isLoadedXML = true;

                rtfViewer.xml = xml;

                // parse the XML
                RichTextDriver driver = new RichTextDriver(xml, new Rect(0,0, rtfViewer.Bounds.Width, rtfViewer.Bounds.Height));
                // Layout is measured against the viewer's current bounds, and the height plus 20
                // lets the scroll viewer reach the whole text.
                driver.Parse();
                rtfViewer.Height = driver.MeasuredHeight + 20;
                rtfViewer.RichTextDriver = driver;
                
            }
            catch (Exception ex)
            {
                // Any failure is logged and closes the window with IsAgree still false.
                Assistant.LogToFile($"EULAView_Opened: {ex.Message}");
                this.Close();
            }
            
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
 
        /// <summary>
        /// Returns an empty string if the file cannot be opened or read, and otherwise trims
        /// whitespace and then leading or trailing NUL, CR and LF characters.
        /// </summary>
        string ReadDefaultRtf(string url)
        {
            string rtfText = string.Empty;

            try
            {
                using (Stream resStream = new FileStream(url, FileMode.Open))
                {
                    if (resStream != null)
                    {
                        using (StreamReader reader = new StreamReader(resStream, Encoding.Default))
                        {
                            rtfText = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return rtfText.Trim().Trim('\0', '\r', '\n');
        }

        /// <summary>
        /// Builds an RTF document model and writes it as two-space indented XML into memory,
        /// returning an empty string after any exception.
        /// </summary>
        string ToXml(string rtf)
        {
            string s = "";
            try
            {
                IRtfDocument document = RtfInterpreterTool.BuildDoc(rtf);
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "  ";

                var builder = new StringBuilder();
                using (XmlWriter xmlWriter = XmlWriter.Create(builder, settings))
                {
                    RtfXmlConverter converter = new RtfXmlConverter(document, xmlWriter);
                    converter.Convert();
                    // Flushing before reading the builder puts the writer's buffered output into
                    // the returned string.
                    xmlWriter.Flush();
                    s = builder.ToString();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            return s;
        }
    }
}
