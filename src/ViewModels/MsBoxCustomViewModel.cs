/*
 * Drives a custom message box, recording which defined button was clicked into the window's
 * ButtonResult, then closing the window.
 */
using Avalonia.Collections;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PelreRel.Models;
using PelreRel.DTO;
using PelreRel.Views;

namespace PelreRel.ViewModels
{
    public class MsBoxCustomViewModel : AbstractMsBoxViewModel
    {
        private MsBoxCustomWindow _window;
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; }
        public MsBoxCustomViewModel(MessageBoxCustomParams @params) : base(@params)
        {
            _window = @params.Window;
            ButtonDefinitions = @params.ButtonDefinitions;
        }

        public void ButtonClick(string parameter)
        {
            // Only the first definition whose Name equals the clicked parameter is recorded,
            // because the loop stops at the first match.
            foreach(ButtonDefinition d in ButtonDefinitions)
            {
                if (parameter.Equals(d.Name))
                {
                    _window.ButtonResult = d.Name;
                    break;
                }
            }

            // The window closes even when no definition matches, which leaves ButtonResult
            // unchanged.
            _window.Close();
        }
    }
}
