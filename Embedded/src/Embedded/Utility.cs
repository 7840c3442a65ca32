using System;
using System.Collections.Generic;
using System.Drawing;

namespace Embedded
{
    /// <summary>
    /// Static helpers for KSClient; sealed, so it cannot serve as a base class.
    /// </summary>
    sealed class Utility
    {
        /// <summary>
        /// token[0] is the type and token[1] the channel; after them each user takes three fields:
        /// "name\nage" (the age may be missing), a colour "r,g,b" and a gender field.
        /// </summary>
        internal static ChatFormat[] ParseUserList(string[] token)
        {
            List<ChatFormat> users = new List<ChatFormat>();
            for (int i = 2; i + 2 < token.Length; i += 3)
            {
                string[] nameAndAge = token[i].Split('\n');
                Color color;
                try
                {
                    color = KNLib.KSClient.ParseColor(token[i + 1]);
                }
                catch (Exception)
                {
                    color = Color.Empty;
                }
                bool? isEnabled = null;
                if (token[i + 2].Contains(StringTable.Get(179)))
                {
                    isEnabled = false;
                }
                else if (token[i + 2].Contains(StringTable.Get(170)))
                {
                    isEnabled = true;
                }
                ChatFormat user = new ChatFormat(nameAndAge[0], isEnabled, default(char), color);
                int age;
                if (nameAndAge.Length > 1 && int.TryParse(nameAndAge[1], out age))
                {
                    user.Age = age;
                }
                users.Add(user);
            }
            return users.ToArray();
        }
    }
}
