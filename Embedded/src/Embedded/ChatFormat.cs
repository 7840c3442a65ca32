/*
 * Holds one chat user entry: a name text, an optional enabled flag, a symbol, a colour and an age,
 * which stays -1 unless a parsed age replaces it.
 */
using System.Drawing;

namespace Embedded
{
    struct ChatFormat
    {
        public int Age;
        public string Text;
        public bool? IsEnabled;
        public char Symbol;
        public Color TextColor;

        public ChatFormat(string text, bool? isEnabled, char symbol, Color color)
        {
            // Age starts at -1 for every value built with this constructor.
            this.Age = -1;
            this.Text = text;
            this.IsEnabled = isEnabled;
            this.Symbol = symbol;
            this.TextColor = color;
        }
    }
}
