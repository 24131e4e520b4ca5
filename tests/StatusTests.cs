/*
 * Checks the CurrentStatus replies that UpdateCurrentState sends. The Sequence attribute must
 * repeat that of the Initialize request, or 0 before any. The Monitor element must appear only
 * after Initialize completes with eOK. A DisplayMode reply must follow a status only when the mode
 * changes.
 */
using Xunit;

public class StatusTests
{
    /// <summary>
    /// sMonitor is either the whole Monitor element or empty, so one template covers status replies
    /// both with and without a monitor.
    /// </summary>
    private static string Status(string sSequence, string sMonitor, string sCamera, string sRectangle) =>
        "<Viconnet_Control><CurrentStatus Sequence=\"" + sSequence + "\">" + sMonitor + "<Camera>" + sCamera + "</Camera><Rectangle>" + sRectangle + "</Rectangle></CurrentStatus></Viconnet_Control>";

    [Fact]
    public void StatusBeforeLoginCarriesCameraAndRectangleOnly()
    {
        using var host = new RecordingHost();
        using var keypad = new Keypad(host);
        host.UpdateCurrentState(3, 2, 9, false);
        Assert.Equal(Status("0", "", "9", "2"), keypad.ReadReply());
    }

    [Theory]
    [InlineData(e_QS_RESULT.eOK, "<Monitor>3</Monitor>")]
    [InlineData(e_QS_RESULT.eFailed, "")]
    public void CompletedInitializeDecidesWhetherStatusCarriesMonitor(e_QS_RESULT eResult, string sMonitor)
    {
        using var host = new RecordingHost();
        using var keypad = new Keypad(host);
        keypad.Send(Keypad.Request("<Initialize Sequence=\"7\"><UserName>op</UserName><Password>pw</Password></Initialize>"));
        Assert.Equal("RequestInitiaize(op,pw,1)", RecordingHost.Next(host.Calls));
        // Context id 1 matches the id the RequestInitiaize callback received.
        host.HandleActionCompleted(13006, eResult, 1);
        host.UpdateCurrentState(3, 2, 9, false);
        Assert.Equal(Status("7", sMonitor, "9", "2"), keypad.ReadReply());
    }

    [Fact]
    public void DisplayModeIsSentOnlyWhenItChanges()
    {
        using var host = new RecordingHost();
        using var keypad = new Keypad(host);
        host.UpdateCurrentState(1, 1, 1, true);
        host.UpdateCurrentState(1, 1, 2, true);
        host.UpdateCurrentState(1, 1, 3, false);
        string sMode = "<Viconnet_Control><CurrentStatus Sequence=\"0\"><DisplayMode>{0}</DisplayMode></CurrentStatus></Viconnet_Control>";
        // The first update also sends Local, the second sends no mode because it is unchanged, and
        // the third sends Matrix after its status.
        Assert.Equal(Status("0", "", "1", "1"), keypad.ReadReply());
        Assert.Equal(string.Format(sMode, "Local"), keypad.ReadReply());
        Assert.Equal(Status("0", "", "2", "1"), keypad.ReadReply());
        Assert.Equal(Status("0", "", "3", "1"), keypad.ReadReply());
        Assert.Equal(string.Format(sMode, "Matrix"), keypad.ReadReply());
    }
}
