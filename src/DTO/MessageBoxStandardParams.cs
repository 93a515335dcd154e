/*
 * Carries settings for a standard message box: the preset button set and the view window used to
 * show it.
 */
using PelreRel.Enums;
using PelreRel.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace PelreRel.DTO
{
    public class MessageBoxStandardParams : AbstractMessageBoxParams
    {
        public ButtonEnum ButtonDefinitions { get; set; }

        public MsBoxStandardWindow Window { get; set; } = null!;
    }

}
