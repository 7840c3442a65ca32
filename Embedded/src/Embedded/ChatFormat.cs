using System;
using System.Drawing;

namespace Embedded
{
    struct ChatFormat
    {
        public int Index;
        public string Text;
        public bool? IsEnabled;
        public char Symbol;
        public Color TextColor;

        public ChatFormat(string text, bool? add, char chr, Color color)
        {
            // Index starts at -1 for every value built with this constructor.
            this.Index = -1;
            this.Text = text;
            this.IsEnabled = add;
            this.Symbol = chr;
            this.TextColor = color;
        }
    }
}
