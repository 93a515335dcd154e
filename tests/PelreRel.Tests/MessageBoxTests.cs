/*
 * Opens the standard message box over a headless owner window, clicks one of its buttons by name,
 * and checks three things: the dialog's task yields the matching result, the dark style sheet was
 * loaded, and the box hides afterwards. Open returns both the pending result and the box itself,
 * which is the owner's only owned window once queued dispatcher jobs have run.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using PelreRel.DTO;
using PelreRel.Enums;
using Xunit;

namespace PelreRel.Tests
{
    public class MessageBoxTests
    {
        static (Task<ButtonResult>, Window) Open(ButtonEnum buttons)
        {
            var owner = new Window();
            owner.Show();
            var result = MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ButtonDefinitions = buttons,
                ContentTitle = "BraleVia Manager",
                ContentMessage = "Are you sure you want to log out?",
                Style = Style.DarkMode,
                Icon = Icon.Question
            }).ShowDialog(owner);
            // ShowDialog only queues the box's opening, so these jobs must run before OwnedWindows
            // holds it; otherwise Single would throw on an empty list.
            Dispatcher.UIThread.RunJobs();
            return (result, owner.OwnedWindows.Single());
        }

        static void Click(Window window, string buttonName)
        {
            var button = window.FindControl<Button>(buttonName);
            // The button must really be on screen, so a hidden button that belongs to another
            // ButtonEnum fails here instead of being clicked.
            Assert.True(button.IsEffectivelyVisible);
            Standins.Click(button);
        }

        [AvaloniaTheory]
        [InlineData(ButtonEnum.YesNo, "YesButton", ButtonResult.Yes)]
        [InlineData(ButtonEnum.YesNo, "NoButton", ButtonResult.No)]
        [InlineData(ButtonEnum.Ok, "OkButton", ButtonResult.Ok)]
        public async Task BoxReturnsThePressedButtonAndCloses(ButtonEnum buttons, string button, ButtonResult expected)
        {
            var (result, box) = Open(buttons);
            Assert.NotNull(box.Styles.OfType<StyleInclude>().Single(s => s.Source.ToString().EndsWith("Dark/Dark.xaml")).Loaded);
            Click(box, button);
            Assert.Equal(expected, await result);
            Assert.False(box.IsVisible);
        }
    }
}
