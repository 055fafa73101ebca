/*
 * Attribute that attaches a free-text description, stored in Text.
 */
using System;
namespace AlreLix.PCPOS.Sadad.Core
{
    public class EnumDescription : Attribute
    {
        public string Text;
        public EnumDescription(string text)
        {
            Text = text;
        }
    }
}
