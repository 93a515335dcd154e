/*
 * Carries settings for a message box with custom buttons: the button definitions to display and
 * the view window that shows them, on top of the shared base parameters.
 */
using PelreRel.Enums;
using PelreRel.Views;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using PelreRel.Models;

namespace PelreRel.DTO
{
    public class MessageBoxCustomParams : AbstractMessageBoxParams
    {
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; } = null!;

        public MsBoxCustomWindow Window { get; set; } = null!;
    }

}
