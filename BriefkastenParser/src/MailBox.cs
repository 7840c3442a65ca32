/*
 * Parses a mailbox token into entries and shows each one in a message box. The public constructor
 * splits the token on "Weiterleiten" and cuts sender, date and content out of each chunk using
 * marker strings through the private Split helper. Each entry is stored as a child MailBox made by
 * the private constructor, and Show iterates over those children. The outer instance's own Sender,
 * Date and Content keep the values of the last parsed entry.
 */
using System.Collections.Generic;
using System.Windows.Forms;

internal class MailBox
{
    /// <summary>
    /// Sender of the mail
    /// </summary>
    public string Sender { get; private set; }

    /// <summary>
    /// Date of the mail
    /// </summary>
    public string Date { get; private set; }

    /// <summary>
    /// Content of the mail
    /// </summary>
    public string Content { get; private set; }

    public List<MailBox> Messages { get; private set; }

    public MailBox(string token)
    {
        Messages = new List<MailBox>();
        var Data = token.Split(new[] { "Weiterleiten" }, System.StringSplitOptions.RemoveEmptyEntries);
        // The chunk after the last "Weiterleiten" is skipped, so a token without that word yields
        // no entries.
        for (int i = 0; i < Data.Length - 1; i++)
        {
            Sender = Split(Data[i], "°14°_°BB>_h", 1).Split('|')[0];
            Date = Split(Data[i], "|/w \"<°°°_#", 1).Split('#')[0];
            Content = Split(Split(Data[i], "°>left<°°+0011r+509°", 1), "°+5000°°r°°", 0);
            // Drops the last character of the extracted content; empty content is left unchanged.
            if (Content.Length > 0)
                Content = Content.Remove(Content.Length - 1);
            Messages.Add(new MailBox(Sender, Date, Content));
        }
    }

    public void Show()
    {
        foreach (var item in Messages)
            MessageBox.Show($"Absender: {item.Sender}\nDatum: {item.Date}\nNachricht:\n{item.Content}", "Neue Nachricht", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    private MailBox(string sender, string date, string content)
    {
        this.Sender = sender;
        this.Date = date;
        this.Content = content;
    }

    private string Split(string str, string separator, int index)
    {
        try
        {
            // A missing marker, or too few pieces for the index, returns an empty string instead
            // of throwing, so that field shows blank.
            return str.Split(new[] { separator }, System.StringSplitOptions.RemoveEmptyEntries)[index];
        }
        catch (System.IndexOutOfRangeException)
        {
            return string.Empty;
        }
    }
}
