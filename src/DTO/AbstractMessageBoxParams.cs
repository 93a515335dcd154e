using PelreRel.Enums;

namespace PelreRel.DTO
{
    /// <summary>
    /// Options shared by every message box. A null or empty header hides the header line;
    /// WindowIcon is a file name under avares://CPM/Assets/ (e.g. "email.ico").
    /// </summary>
    public abstract class AbstractMessageBoxParams
    {
        public string ContentTitle { get; set; } = string.Empty;

        public string ContentHeader { get; set; }

        public string ContentMessage { get; set; } = string.Empty;

        public Icon Icon { get; set; } = Icon.None;

        public Style Style { get; set; } = Style.None;

        public string WindowIcon { get; set; }
    }
}
