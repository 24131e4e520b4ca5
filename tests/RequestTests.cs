/*
 * Drives request parsing through a real keypad connection and checks which callback RecordingHost
 * records. Each test first has the host send a status of monitor 3, rectangle 2 and camera 9.
 * Requests that leave out the monitor, rectangle or camera are then expected to take those values
 * from that state, e.g. StartCamera with camera 5 gives (5,3,2).
 */
using System.Text.RegularExpressions;
using Xunit;

public class RequestTests
{
    // A keypad whose current monitor 3, rectangle 2 and camera 9 came from the host
    private static Keypad CurrentKeypad(RecordingHost host)
    {
        var keypad = new Keypad(host);
        // Reading the status reply takes it off the stream, so later reads start with the next
        // reply.
        host.UpdateCurrentState(3, 2, 9, false);
        keypad.ReadReply();
        return keypad;
    }

    [Theory]
    [InlineData("<Initialize><UserName>op</UserName><Password>pw</Password></Initialize>", "RequestInitiaize(op,pw,1)")]
    [InlineData("<StartCamera><Camera>5</Camera></StartCamera>", "RequestStartCamera(5,3,2)")]
    [InlineData("<SelectMonitor><Monitor>4</Monitor><Rectangle>1</Rectangle></SelectMonitor>", "RequestSelectMonitor(4,1,True)")]
    [InlineData("<SelectQuadrant><Quadrant>1</Quadrant></SelectQuadrant>", "RequestSelectQuadrant(3,1,True)")]
    [InlineData("<StartPlayback><SecondsBack>30</SecondsBack></StartPlayback>", "RequestStartPlayback(3,2,9,30)")]
    [InlineData("<ClearStatus/>", "RequestClearStatus()")]
    [InlineData("<StartRecording/>", "RequestStartRecording()")]
    [InlineData("<StopRecording/>", "RequestStopRecording()")]
    [InlineData("<AcknowledgeAlarm/>", "RequestAcknowledgeAlarm(3,2)")]
    [InlineData("<RectanglesMode><Rectangles>4</Rectangles><FullScreen/></RectanglesMode>", "RequestChangeRectanglesMode(3,4,True)")]
    [InlineData("<RectanglesMode><Rectangles>4</Rectangles></RectanglesMode>", "RequestChangeRectanglesMode(3,4,False)")]
    [InlineData("<PlaybackSpeed><Step>-2</Step><Speed>4</Speed></PlaybackSpeed>", "RequestChangePlaybackSpeed(-2,4)")]
    [InlineData("<MovePlayback>FrameBack</MovePlayback>", "RequestMovePlayback(eMoveFrameBack)")]
    [InlineData("<MovePlayback>FrameForward</MovePlayback>", "RequestMovePlayback(eMoveFrameForward)")]
    [InlineData("<MovePlayback>Start</MovePlayback>", "RequestMovePlayback(eMoveToStart)")]
    [InlineData("<MovePlayback>End</MovePlayback>", "RequestMovePlayback(eMoveToEnd)")]
    [InlineData("<DisplayText><Quadrant>1</Quadrant><Text>Hello</Text><Duration>10</Duration></DisplayText>", "RequestDisplayTextOnMonitor(3,1,Hello,10)")]
    [InlineData("<ClearText><Quadrant>1</Quadrant></ClearText>", "RequestClearTextFromMonitor(3,1)")]
    [InlineData("<StartMacro><Name>Tour</Name><Id>7</Id><Site>Main</Site></StartMacro>", "RequestStartMacro(Tour,7,Main)")]
    [InlineData("<DisplayMode>Local</DisplayMode>", "RequestChangeDisplayMode(True)")]
    [InlineData("<DisplayMode>Matrix</DisplayMode>", "RequestChangeDisplayMode(False)")]
    [InlineData("<PTZ><Pan><Direction>Left</Direction><PanSpeed>100</PanSpeed></Pan><Tilt><Direction>Up</Direction><TiltSpeed>60</TiltSpeed></Tilt><Zoom>In</Zoom></PTZ>",
        "RequestPerformPtzAction(3,2,ePTZPanLeftTiltUpZoomIn,50,30)")]
    [InlineData("<PTZ><AutoPan/></PTZ>", "RequestPerformPtzAction(3,2,ePTZAutoPan,0,0)")]
    [InlineData("<PTZ><SetPreset>12</SetPreset></PTZ>", "RequestPerformPtzAction(3,2,ePTZSetPreset,12,0)")]
    public void EachRequestReachesItsCallback(string sCommand, string sExpected)
    {
        // The PTZ case expects parameters of half the speeds sent: PanSpeed 100 gives 50 and
        // TiltSpeed 60 gives 30. Initialize always expects context id 1, and both select requests
        // expect bSelectOnGui as True.
        using var host = new RecordingHost();
        using var keypad = CurrentKeypad(host);
        keypad.Send(Keypad.Request(sCommand));
        // Next waits up to 5 seconds for the call, so a request that produces nothing fails with
        // "nothing came".
        Assert.Equal(sExpected, RecordingHost.Next(host.Calls));
    }

    // Each case ends with a good request: whatever comes before it must give exactly the calls listed
    [Theory]
    [InlineData("<Control_Viconnet><StartCam|era><Camera>5</Camera></StartCamera></Con|trol_Viconnet>", "RequestStartCamera(5,3,2)")]
    [InlineData("<Control_Viconnet><ClearStatus/></Control_Viconnet><Control_Viconnet><StartRecording/></Control_Viconnet>", "RequestClearStatus()|RequestStartRecording()")]
    [InlineData("garbage<Control_Viconnet><ClearStatus/></Control_Viconnet>", "RequestClearStatus()")]
    [InlineData("<Control_Viconnet><ClearStatus></Control_Viconnet><Control_Viconnet><StopRecording/></Control_Viconnet>", "RequestStopRecording()")]
    [InlineData("<Control_Viconnet><StartCamera/></Control_Viconnet><Control_Viconnet><StopRecording/></Control_Viconnet>", "RequestStopRecording()")]
    [InlineData("<Control_Viconnet><Reboot/></Control_Viconnet><Control_Viconnet><StopRecording/></Control_Viconnet>", "RequestStopRecording()")]
    [InlineData("<Control_Viconnet><PTZ><Pan><Direction>Left</Direction></Pan></PTZ></Control_Viconnet><Control_Viconnet><StopRecording/></Control_Viconnet>", "RequestStopRecording()")]
    public void TheStreamIsCutIntoRequestsAndBadOnesAreSkipped(string sWrites, string sExpected)
    {
        // In the skipped cases, the garbage prefix, the unclosed ClearStatus, the StartCamera
        // without a Camera, the unknown Reboot and the Pan without a PanSpeed must all give no
        // call.
        using var host = new RecordingHost();
        using var keypad = CurrentKeypad(host);
        // Each piece goes out in its own write, followed by a 100 ms pause. In the first case this
        // splits the StartCamera tag name and the closing wrapper across three writes.
        foreach (var sWrite in sWrites.Split('|'))
        {
            keypad.Send(sWrite);
            System.Threading.Thread.Sleep(100);
        }
        foreach (var sCall in sExpected.Split('|')) Assert.Equal(sCall, RecordingHost.Next(host.Calls));
        // Catches any call beyond those listed.
        Assert.Empty(host.Calls);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeypressIsShownOnlyWhenDisplayIsOn(bool bDisplayKeypress)
    {
        using var host = new RecordingHost(bDisplayKeypress);
        using var keypad = CurrentKeypad(host);
        // Both requests go out in one write. With the display on, the expected event text is a
        // time of day with milliseconds followed by "Start Camera: 5".
        keypad.Send(Keypad.Request("<StartCamera><Camera>5</Camera></StartCamera>") + Keypad.Request("<ClearStatus/>"));
        // Waiting for both calls before checking Events gives the host time to raise any keypress
        // events for these requests.
        RecordingHost.Next(host.Calls);
        RecordingHost.Next(host.Calls);
        if (bDisplayKeypress)
        {
            Assert.Matches(new Regex(@"^Keypress \d\d:\d\d:\d\d\.\d{3}:Start Camera: 5$"), RecordingHost.Next(host.Events));
        }
        else
        {
            // The Connected event was already taken by the Keypad constructor, so any entry here
            // would be a keypress.
            Assert.Empty(host.Events);
        }
    }
}
