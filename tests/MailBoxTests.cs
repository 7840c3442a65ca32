/*
 * Checks that MailBox splits a page into messages and reads each one's sender, date and content
 * out of the markup, and that text without those markers still gives one message with blank
 * fields.
 */
using Xunit;

public class MailBoxTests
{
    [Fact]
    public void PageWithTwoMessagesGivesTwoEntries()
    {
        // In each entry the sender sits between _h and |, the date between # signs and the content
        // between 509° and x°; each entry ends in Weiterleiten and the page in </page>.
        string page =
            "<b>°14°_°BB>_hAlice|/w \"<°°°_#12.12.2026 10:00#°>left<°°+0011r+509°Hallo Bob!x°+5000°°r°°Weiterleiten" +
            "<b>°14°_°BB>_hCarol|/w \"<°°°_#13.12.2026 08:30#°>left<°°+0011r+509°Bis morgen.x°+5000°°r°°Weiterleiten" +
            "</page>";

        var mailBox = new MailBox(page);

        Assert.Equal(2, mailBox.Messages.Count);
        Assert.Equal("Alice", mailBox.Messages[0].Sender);
        Assert.Equal("12.12.2026 10:00", mailBox.Messages[0].Date);
        Assert.Equal("Hallo Bob!", mailBox.Messages[0].Content);
        Assert.Equal("Carol", mailBox.Messages[1].Sender);
        Assert.Equal("13.12.2026 08:30", mailBox.Messages[1].Date);
        Assert.Equal("Bis morgen.", mailBox.Messages[1].Content);
    }

    [Fact]
    public void MessageWithoutMarkersGivesBlankFields()
    {
        // Blank means string.Empty here, because a null field would fail these equality checks.
        var mailBox = new MailBox("no markers hereWeiterleiten</page>");

        var message = Assert.Single(mailBox.Messages);
        Assert.Equal(string.Empty, message.Sender);
        Assert.Equal(string.Empty, message.Date);
        Assert.Equal(string.Empty, message.Content);
    }
}
