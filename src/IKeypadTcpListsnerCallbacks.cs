/*
 * Declares void callbacks that an implementer supplies to receive requests, many of them addressed
 * by monitor and rectangle or quadrant numbers. The imported interop namespace supplies the
 * attributes that fix how boolean arguments are marshaled.
 */
using System.Runtime.InteropServices;

public interface IKeypadTcpListsnerCallbacks
{
    void RequestInitiaize(string sUserName, string sPassword, uint nContextId);
    void RequestPerformPtzAction(uint nMonitor, uint nRect, e_QS_PtzCommand eCommand, uint nParam1, uint nParam2);
    void RequestStartCamera(uint nCameraId, uint nMonitorId, uint nRectangleId);
    /// <summary>
    /// When this call crosses an interop boundary, U1 makes the bool travel as a single byte rather
    /// than in a wider default form.
    /// </summary>
    void RequestSelectMonitor(uint nMonitor, uint nRect, [MarshalAs(UnmanagedType.U1)] bool bSelectOnGui);
    void RequestSelectQuadrant(uint nMonitor, uint nQuadrantId, [MarshalAs(UnmanagedType.U1)] bool bSelectOnGui);
    void RequestStartPlayback(uint nMonitor, uint nRect, uint nCameraId, uint nSecondsBack);
    void RequestClearStatus();
    void RequestStartRecording();
    void RequestStopRecording();
    void RequestAcknowledgeAlarm(uint nMonitor, uint nRect);
    void RequestChangeRectanglesMode(uint nMonitor, uint nRectangles, [MarshalAs(UnmanagedType.U1)] bool bFullScreen);
    /// <summary>
    /// nStep is the only signed integer parameter here, so it can carry negative values.
    /// </summary>
    void RequestChangePlaybackSpeed(int nStep, uint nSpeed);
    void RequestMovePlayback(e_QS_MoveType eMoveType);
    void RequestDisplayTextOnMonitor(uint nMonitorId, uint nQuadrant, string sText, uint nDuration);
    void RequestClearTextFromMonitor(uint nMonitorId, uint nQuadrant);
    void RequestStartMacro(string sMacroName, uint nMacroId, string sSiteName);
    void RequestChangeDisplayMode([MarshalAs(UnmanagedType.U1)] bool bIsLocalDisplayMode);
    /// <summary>
    /// Unlike the other members, this one takes an IP string and a raw command string rather than
    /// numeric identifiers.
    /// </summary>
    void SendCommandKeypress(string sIP, string sCommand);
}
