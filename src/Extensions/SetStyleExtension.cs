/*
 * Adds one of several preset XAML style sheets to a window's style collection, chosen by a style
 * enum value. Each case builds a StyleInclude pointing at an avares resource path inside the CPM
 * assembly.
 */
using PelreRel.Enums;
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia;

namespace PelreRel.Extensions
{
    internal static class SetStyleExtension
    {
        /// <summary>
        /// Each call appends a new include to the window's Styles, so calling it twice adds a
        /// second style sheet rather than replacing the first.
        /// </summary>
        internal static void SetStyle(this Window window, Enums.Style style)
        {
            var windowStyles = window.Styles;

            // Enum values without a case here leave the window's styles unchanged.
            switch (style)
            {
                case Enums.Style.Windows:
                    // The constructor argument is the base URI, and Source is set to the same
                    // avares path, so the include resolves against that assembly resource; the
                    // other cases follow the same pattern.
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/Windows/Windows.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/Windows/Windows.xaml")});
                    break;
                case Enums.Style.MacOs:
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/MacOs/MacOs.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/MacOs/MacOs.xaml")});
                    break;
                case Enums.Style.UbuntuLinux:
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/Ubuntu/Ubuntu.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/Ubuntu/Ubuntu.xaml")});
                    break;
                case Enums.Style.MintLinux:
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/Mint/Mint.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/Mint/Mint.xaml")});
                    break;
                case Enums.Style.DarkMode:
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/Dark/Dark.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/Dark/Dark.xaml")});
                    break;
                case Enums.Style.RoundButtons:
                    windowStyles.Add(new StyleInclude(new Uri($"avares://CPM/MsgBox/Styles/RoundButtons/RoundButtons.xaml")){Source = new Uri($"avares://CPM/MsgBox/Styles/RoundButtons/RoundButtons.xaml")});
                    break;
            }
        }
    }
}
