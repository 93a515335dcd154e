/*
 * Describes a button by a label, defaulting to "OK", and a write-only type that is read back as
 * text.
 */
using System;
using PelreRel.Enums;
namespace PelreRel.Models
{
    public class ButtonDefinition
    {
        private ButtonType _type;

        public ButtonType Type
        {
            set { _type = value; }
        }

        /// <summary>
        /// Gives the enum member name, or the number as text if the stored value has no named
        /// member.
        /// </summary>
        public string TypeName
        {
            get { return _type.ToString(); }
        }
        
        public string Name { get; set; } = "OK";
    }
}
