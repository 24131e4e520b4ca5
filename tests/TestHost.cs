/*
 * Test doubles for both ends of the connection. RecordingHost turns each request callback into a
 * string in Calls and each socket or keypress event into a string in Events, and it starts
 * listening on a free loopback port when constructed. Keypad is a plain TcpClient that sends raw
 * request text and cuts the host's replies at each closing Viconnet_Control tag. Tests read either
 * queue with Next.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The host's part in the tests: records every request and event it gets
public unsafe class RecordingHost : KeypadTcpListsner
{
    /// <summary>
    /// Blocking collections let a test thread wait for entries that the callbacks add.
    /// </summary>
    public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
    public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
    public readonly int Port;

    /// <summary>
    /// 42 is an arbitrary pointer value, so the tests can check that the events carry it back.
    /// </summary>
    public RecordingHost(bool bDisplayKeypress = false) : base((void*)42, bDisplayKeypress)
    {
        SocketConnected += (p, s) => Events.Add("Connected " + (long)p + " " + new string(s));
        SocketDisconnected += (p, s) => Events.Add("Disconnected " + (long)p + " " + new string(s));
        CommandKeypress += (p, s) => Events.Add("Keypress " + new string(s));
        // Port 0 lets the system pick a free port. The probe is stopped right away, so the
        // listener can bind that port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Assert.True(StartListening(Port));
    }

    public static string Next(BlockingCollection<string> items)
    {
        // TryTake waits at most 5000 ms and fails the test with "nothing came" if no entry
        // arrives.
        Assert.True(items.TryTake(out var sItem, 5000), "nothing came");
        return sItem;
    }

    /// <summary>
    /// Disposing stops listening, so each using block closes the port and its keypads.
    /// </summary>
    protected override void Dispose(bool disposing) => StopListening();

    /// <summary>
    /// string.Join formats each argument with ToString, so enum values appear by name and bools
    /// appear as True or False, e.g. "RequestSelectMonitor(4,1,True)".
    /// </summary>
    private void Record(string sName, params object[] args) => Calls.Add(sName + "(" + string.Join(",", args) + ")");

    public override void RequestInitiaize(string sUserName, string sPassword, uint nContextId) => Record("RequestInitiaize", sUserName, sPassword, nContextId);
    public override void RequestPerformPtzAction(uint nMonitor, uint nRect, e_QS_PtzCommand eCommand, uint nParam1, uint nParam2) => Record("RequestPerformPtzAction", nMonitor, nRect, eCommand, nParam1, nParam2);
    public override void RequestStartCamera(uint nCameraId, uint nMonitorId, uint nRectangleId) => Record("RequestStartCamera", nCameraId, nMonitorId, nRectangleId);
    public override void RequestSelectMonitor(uint nMonitor, uint nRect, bool bSelectOnGui) => Record("RequestSelectMonitor", nMonitor, nRect, bSelectOnGui);
    public override void RequestSelectQuadrant(uint nMonitor, uint nQuadrantId, bool bSelectOnGui) => Record("RequestSelectQuadrant", nMonitor, nQuadrantId, bSelectOnGui);
    public override void RequestStartPlayback(uint nMonitor, uint nRect, uint nCameraId, uint nSecondsBack) => Record("RequestStartPlayback", nMonitor, nRect, nCameraId, nSecondsBack);
    public override void RequestClearStatus() => Record("RequestClearStatus");
    public override void RequestStartRecording() => Record("RequestStartRecording");
    public override void RequestStopRecording() => Record("RequestStopRecording");
    public override void RequestAcknowledgeAlarm(uint nMonitor, uint nRect) => Record("RequestAcknowledgeAlarm", nMonitor, nRect);
    public override void RequestChangeRectanglesMode(uint nMonitor, uint nRectangles, bool bFullScreen) => Record("RequestChangeRectanglesMode", nMonitor, nRectangles, bFullScreen);
    public override void RequestChangePlaybackSpeed(int nStep, uint nSpeed) => Record("RequestChangePlaybackSpeed", nStep, nSpeed);
    public override void RequestMovePlayback(e_QS_MoveType eMoveType) => Record("RequestMovePlayback", eMoveType);
    public override void RequestDisplayTextOnMonitor(uint nMonitorId, uint nQuadrant, string sText, uint nDuration) => Record("RequestDisplayTextOnMonitor", nMonitorId, nQuadrant, sText, nDuration);
    public override void RequestClearTextFromMonitor(uint nMonitorId, uint nQuadrant) => Record("RequestClearTextFromMonitor", nMonitorId, nQuadrant);
    public override void RequestStartMacro(string sMacroName, uint nMacroId, string sSiteName) => Record("RequestStartMacro", sMacroName, nMacroId, sSiteName);
    public override void RequestChangeDisplayMode(bool bIsLocalDisplayMode) => Record("RequestChangeDisplayMode", bIsLocalDisplayMode);
}

// A keypad on a real TCP connection
public class Keypad : IDisposable
{
    public readonly TcpClient Client;
    private string m_sReplies = "";

    public Keypad(RecordingHost host)
    {
        Client = new TcpClient("127.0.0.1", host.Port);
        // With a 5 second receive timeout, a read that gets no data throws instead of hanging the
        // test.
        Client.ReceiveTimeout = 5000;
        // Waiting for the Connected event makes sure the host has accepted this connection before
        // the test sends data or updates state.
        Assert.StartsWith("Connected", RecordingHost.Next(host.Events));
    }

    public static string Request(string sCommand) => "<Control_Viconnet>" + sCommand + "</Control_Viconnet>";

    /// <summary>
    /// Sends the text exactly as given, without wrapping, so tests can send partial or malformed
    /// requests.
    /// </summary>
    public void Send(string sData) => Client.GetStream().Write(Encoding.UTF8.GetBytes(sData));

    // Reads the next reply message the host sent
    public string ReadReply()
    {
        // m_sReplies keeps any text after the first end tag for the next call. For example, when a
        // status and a DisplayMode reply arrive in one read, the first call returns the status and
        // the second returns the mode without reading again.
        const string sEnd = "</Viconnet_Control>";
        var buffer = new byte[2048];
        while (!m_sReplies.Contains(sEnd))
        {
            int nRead = Client.GetStream().Read(buffer);
            // A read of 0 bytes means the host closed the connection before a whole reply arrived.
            Assert.True(nRead > 0, "connection closed");
            m_sReplies += Encoding.UTF8.GetString(buffer, 0, nRead);
        }
        int nEnd = m_sReplies.IndexOf(sEnd) + sEnd.Length;
        string sReply = m_sReplies.Substring(0, nEnd);
        m_sReplies = m_sReplies.Substring(nEnd);
        return sReply;
    }

    public void Dispose() => Client.Dispose();
}
