// Stand-in for the host program: prints every keypad request and event, and answers
// as the host's GUI does so that a keypad sees its status come back.
using System;
using System.Diagnostics;

/// <summary>
/// Stands in for the host program by overriding the keypad request callbacks. Most overrides only
/// print their arguments. The camera, monitor and display-mode requests update the fields below and
/// send them back through UpdateCurrentState, and Initialize is answered at once as completed.
/// </summary>
public unsafe class ExampleHost : KeypadTcpListsner
{
    /// <summary>
    /// Monitor, rectangle, camera and display mode as this host sees them. UpdateGui sends all four
    /// together, so a request that changes one of them also resends the others with their last
    /// values.
    /// </summary>
    private uint m_nMonitor = 1;
    private uint m_nRectangle = 1;
    private uint m_nCamera = 1;
    private bool m_bIsLocal = true;

    /// <summary>
    /// The null pointer comes back as pControl in the socket events; RecordingHost passes 42 and
    /// then sees 42 in its events. The true argument is the keypress display flag, so
    /// CommandKeypress is raised for incoming requests.
    /// </summary>
    public ExampleHost() : base(null, true)
    {
    }

    private void UpdateGui()
    {
        // Each call sends a CurrentStatus reply to the keypad. StatusTests expect a separate
        // DisplayMode reply only when the local flag differs from the one sent before.
        UpdateCurrentState(m_nMonitor, m_nRectangle, m_nCamera, m_bIsLocal);
    }

    public override void RequestInitiaize(string sUserName, string sPassword, uint nContextId)
    {
        Console.WriteLine("RequestInitiaize({0}, {1}, {2})", sUserName, sPassword, nContextId);
        // Reports the login as completed with eOK for the same context id it was given.
        // StatusTests show that status replies include the monitor only after such an eOK
        // completion.
        HandleActionCompleted(13006, e_QS_RESULT.eOK, nContextId);
    }

    public override void RequestPerformPtzAction(uint nMonitor, uint nRect, e_QS_PtzCommand eCommand, uint nParam1, uint nParam2)
    {
        Console.WriteLine("RequestPerformPtzAction({0}, {1}, {2}, {3}, {4})", nMonitor, nRect, eCommand, nParam1, nParam2);
    }

    public override void RequestStartCamera(uint nCameraId, uint nMonitorId, uint nRectangleId)
    {
        Console.WriteLine("RequestStartCamera({0}, {1}, {2})", nCameraId, nMonitorId, nRectangleId);
        // Storing the camera and resending the state lets the keypad see the camera it asked for
        // in its next status.
        m_nCamera = nCameraId;
        UpdateGui();
    }

    public override void RequestSelectMonitor(uint nMonitor, uint nRect, bool bSelectOnGui)
    {
        Console.WriteLine("RequestSelectMonitor({0}, {1}, {2})", nMonitor, nRect, bSelectOnGui);
        // The monitor and rectangle chosen here become the current ones that UpdateGui reports.
        m_nMonitor = nMonitor;
        m_nRectangle = nRect;
        UpdateGui();
    }

    public override void RequestSelectQuadrant(uint nMonitor, uint nQuadrantId, bool bSelectOnGui)
    {
        Console.WriteLine("RequestSelectQuadrant({0}, {1}, {2})", nMonitor, nQuadrantId, bSelectOnGui);
    }

    public override void RequestStartPlayback(uint nMonitor, uint nRect, uint nCameraId, uint nSecondsBack)
    {
        Console.WriteLine("RequestStartPlayback({0}, {1}, {2}, {3})", nMonitor, nRect, nCameraId, nSecondsBack);
    }

    public override void RequestClearStatus()
    {
        Console.WriteLine("RequestClearStatus()");
    }

    public override void RequestStartRecording()
    {
        Console.WriteLine("RequestStartRecording()");
    }

    public override void RequestStopRecording()
    {
        Console.WriteLine("RequestStopRecording()");
    }

    public override void RequestAcknowledgeAlarm(uint nMonitor, uint nRect)
    {
        Console.WriteLine("RequestAcknowledgeAlarm({0}, {1})", nMonitor, nRect);
    }

    public override void RequestChangeRectanglesMode(uint nMonitor, uint nRectangles, bool bFullScreen)
    {
        Console.WriteLine("RequestChangeRectanglesMode({0}, {1}, {2})", nMonitor, nRectangles, bFullScreen);
    }

    public override void RequestChangePlaybackSpeed(int nStep, uint nSpeed)
    {
        Console.WriteLine("RequestChangePlaybackSpeed({0}, {1})", nStep, nSpeed);
    }

    public override void RequestMovePlayback(e_QS_MoveType eMoveType)
    {
        Console.WriteLine("RequestMovePlayback({0})", eMoveType);
    }

    public override void RequestDisplayTextOnMonitor(uint nMonitorId, uint nQuadrant, string sText, uint nDuration)
    {
        Console.WriteLine("RequestDisplayTextOnMonitor({0}, {1}, {2}, {3})", nMonitorId, nQuadrant, sText, nDuration);
    }

    public override void RequestClearTextFromMonitor(uint nMonitorId, uint nQuadrant)
    {
        Console.WriteLine("RequestClearTextFromMonitor({0}, {1})", nMonitorId, nQuadrant);
    }

    public override void RequestStartMacro(string sMacroName, uint nMacroId, string sSiteName)
    {
        Console.WriteLine("RequestStartMacro({0}, {1}, {2})", sMacroName, nMacroId, sSiteName);
    }

    public override void RequestChangeDisplayMode(bool bIsLocalDisplayMode)
    {
        Console.WriteLine("RequestChangeDisplayMode({0})", bIsLocalDisplayMode);
        // UpdateGui sends a DisplayMode reply as well as the status, because the mode has just
        // changed.
        m_bIsLocal = bIsLocalDisplayMode;
        UpdateGui();
    }

    public static int Main(string[] args)
    {
        // Module1.ODS_BASIC writes through Trace.Write, so this listener puts that debug text on
        // the console.
        Trace.Listeners.Add(new ConsoleTraceListener());

        var host = new ExampleHost();
        // pszIP is a char pointer, and new string reads it up to its terminating null character.
        host.SocketConnected += (pControl, pszIP) => Console.WriteLine("SocketConnected: " + new string(pszIP));
        host.SocketDisconnected += (pControl, pszIP) => Console.WriteLine("SocketDisconnected: " + new string(pszIP));
        host.CommandKeypress += (pControl, pszKeypress) => Console.WriteLine("CommandKeypress: " + new string(pszKeypress));

        // args[0] must hold the port number. A missing argument throws IndexOutOfRangeException
        // and non-numeric text throws FormatException. The program exits with 1 if listening
        // cannot start.
        if (!host.StartListening(int.Parse(args[0]))) return 1;
        Console.WriteLine("Listening on port {0}; press Enter to stop", args[0]);
        // The main thread waits here while connections are served. StopListening then closes the
        // open keypads and stops accepting new ones.
        Console.ReadLine();
        host.StopListening();
        return 0;
    }
}
