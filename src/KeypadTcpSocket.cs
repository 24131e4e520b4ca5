/*
 * Handles one keypad TCP connection. It reads whatever bytes are waiting, appends them to a text
 * buffer and cuts out each complete request element. Each element's command becomes a call on the
 * callbacks object given to the constructor, plus a short status text sent through
 * SendCommandKeypress. Commands that carry no monitor, rectangle or camera use the values last
 * pushed in by UpdateCurrentState, which also sends that state back to the keypad as XML. Replies
 * echo the Sequence of the last command and include the Monitor element only after a successful
 * initialisation reply. Read errors and a closed connection are reported through
 * SocketDisconnected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Xml;

/// <summary>
/// Represent a single keypad tcp connection and associated control logic
/// </summary>
public partial class KeypadTcpSocket : IDisposable
{
    #region Events

    /// <summary>
    /// Indicates that the keypad has connected to the client
    /// </summary>
    public event EventHandler SocketConnected;

    protected void raise_SocketConnected(object sender, EventArgs e)
    {
        EventHandler handler = SocketConnected;
        if (handler != null) handler(sender, e);
    }

    /// <summary>
    /// Indicates that the keypad has disconnected from the client
    /// </summary>
    public event EventHandler SocketDisconnected;

    /// <summary>
    /// The listener's handler removes and closes this connection within this call, before the call
    /// returns.
    /// </summary>
    protected void raise_SocketDisconnected(object sender, EventArgs e)
    {
        EventHandler handler = SocketDisconnected;
        if (handler != null) handler(sender, e);
    }

    #endregion

    #region Accessors

    /// <summary>
    /// Gets or sets the value of m_keypadSocket
    /// </summary>
    /// <value>value of m_keypadSocket</value>
    public Socket Socket
    {
        get { return m_keypadSocket; }
        set { m_keypadSocket = value; }
    }

    /// <summary>
    /// Gets or sets the value of m_nID
    /// </summary>
    /// <value>value of m_nID</value>
    public int ID
    {
        // Assigned by the listener and also used as the context ID of the initialisation request.
        get { return m_nID; }
        set { m_nID = value; }
    }

    /// <summary>
    /// Gets or sets the value of m_sIP
    /// </summary>
    /// <value>value of m_sIP</value>
    public string IP
    {
        get { return m_sIP; }
        set { m_sIP = value; }
    }

    #endregion

    #region Module functions

    // Constructor - keeps the callbacks that decoded requests are handed to
    public KeypadTcpSocket(IKeypadTcpListsnerCallbacks keypadTcpListsnerCallbacks)
    {
        // This is the listener that owns the connection. Only SendPtzCallback checks it for null;
        // every other use assumes it is set.
        m_keypadTcpListsnerCallbacks = keypadTcpListsnerCallbacks;
    }

    /// <summary>
    /// Called when Select reports the socket readable. The loop repeats while Available is nonzero,
    /// so all data already queued is taken in one call.
    /// </summary>
    public void HandleSocketReadEvent()
    {
        if (m_keypadSocket != null)
        {
            // Each Receive takes at most 2048 bytes; a larger burst is read over several passes of
            // the loop.
            byte[] buffer = new byte[2048];
            bool bFirstRead = true;

            do
            {
                int nRead;

                // Get some data from the socket
                try { nRead = m_keypadSocket.Receive(buffer); }
                catch (Exception e)
                {
                    // A failed receive is treated as a disconnection and ends reading.
                    Module1.ODS_BASIC(1, "KeypadTcpSocket::HandleSocketReadEvent: Read data from the socket threw - " + e.Message + "\n", 0, 0, 0, 0);
                    raise_SocketDisconnected(this, new EventArgs());
                    break;
                }

                // Check that it is the expected event
                if (nRead <= 0 && bFirstRead)
                {
                    // Select reported the socket readable, so a zero-byte first read means the
                    // peer has closed. Later reads happen only when Available was nonzero, so only
                    // the first read is checked.
                    Module1.ODS_BASIC(128, "KeypadTcpSocket::HandleSocketReadEvent: Socket disconnected - " + m_sIP + "\n", 0, 0, 0, 0);
                    raise_SocketDisconnected(this, new EventArgs());
                    break;
                }

                bFirstRead = false;

                // Add the new data to the string
                string str = Encoding.Default.GetString(buffer, 0, nRead);
                Module1.ODS_BASIC(32, "KeypadTcpSocket::HandleSocketReadEvent: Received - " + str + " - Length: " + str.Length + "\n", 0, 0, 0, 0);
                // The buffer starts null, and appending to null yields just the new text. An
                // incomplete message waits here until a later read completes it.
                m_sXmlBuffer += str;

                // Parse anything we received
                ParseRecievedData();

            }
            while (m_keypadSocket != null && m_keypadSocket.Available != 0);
        }
    }

    public void HandleInitializeReply(bool bSuccess)
    {
        // Success is sticky: a failure followed by a success gives true, and a success followed by
        // a failure also stays true.
        if (!m_bRecievedInitReply) m_bRecievedInitReply = bSuccess;
        // This flag decides whether SendStatusUpdate includes the Monitor element.
        m_bVmc = m_bRecievedInitReply;
    }

    // Stores the current state of the GUI and sends it to the keypad
    public void UpdateCurrentState(uint nMonitor, uint nRectangle, uint nCamera, bool bIsLocalMonitorMode)
    {
        // The stored values become the target of later commands that carry no monitor, rectangle
        // or camera of their own.
        m_nMonitor = nMonitor;
        m_nRectangle = nRectangle;
        m_nCamera = nCamera;
        // Status is sent on every call, even when nothing has changed.
        SendStatusUpdate();

        // The display mode starts false, so a first call in local mode sends one display-mode
        // message, while a first call in matrix mode sends none.
        if (bIsLocalMonitorMode != m_bIsLocalDisplayMode)
        {
            m_bIsLocalDisplayMode = bIsLocalMonitorMode;
            SendDisplayModeStatusUpdate();
        }
    }

    #endregion

    #region Local functions

    private void ParseRecievedData()
    {
        // The end tag is looked for first, so only complete elements are cut out, and any trailing
        // partial element stays for the next read.
        string strEndTag = string.Format("</{0}>", "Control_Viconnet");
        string strStartTag = string.Format("<{0}>", "Control_Viconnet");

        int nStartTag;
        int nIndex = m_sXmlBuffer.IndexOf(strEndTag);

        while (nIndex != -1)
        {
            // The end tag is 19 characters long. If it starts at index 40, nEnd is 59, so
            // characters 0 to 58 are parsed and removed from the buffer.
            int nEnd = strEndTag.Length + nIndex;

            string strToParse = m_sXmlBuffer.Substring(0, nEnd);
            m_sXmlBuffer = m_sXmlBuffer.Remove(0, nEnd);

            // Trim any garbage off the beginning
            nStartTag = strToParse.IndexOf(strStartTag);
            // Text before the start tag is dropped. If there is no start tag, IndexOf gives -1 and
            // the piece is parsed as it is; any parse failure is caught below.
            if (nStartTag > 0)
            {
                strToParse = strToParse.Remove(0, nStartTag);
            }

            try
            {
                // Each message is parsed in its own try block, so one bad message does not stop
                // later ones. The bad message has already been removed, so it is not retried.
                ParseXml(strToParse);
            }
            catch (Exception e)
            {
                Module1.ODS_BASIC(1, "KeypadTcpSocket::ParseRecievedData: Failed to parse xml - exception is - " + e.Message + "\n", 0, 0, 0, 0);
            }

            nIndex = m_sXmlBuffer.IndexOf(strEndTag);
        }
    }

    private void ParseXml(string sXml)
    {
        string sKeypress = null;

        XmlDocument xDoc = new XmlDocument();
        // With no resolver, external resources named in the document are not fetched.
        xDoc.XmlResolver = null;
        xDoc.LoadXml(sXml);

        // The command is the first element inside the request
        XmlNode xCommand = xDoc.DocumentElement.SelectSingleNode("*");

        // Keep the sequence to echo it in the status
        XmlAttribute xSeq = xCommand.Attributes["Sequence"];
        // The sequence is stored even for unknown commands. A non-numeric value throws and
        // abandons the message.
        if (xSeq != null) m_nLastSequence = Convert.ToInt32(xSeq.Value);

        // A missing child element makes SelectSingleNode return null, and reading its InnerText
        // then throws. ParseRecievedData logs that exception, and no status is sent for the
        // message.
        string sCommand = xCommand.Name;
        if (sCommand == "Initialize")
        {
            // The ID goes out as the context ID, so HandleActionCompleted can route the reply back
            // to this connection.
            m_keypadTcpListsnerCallbacks.RequestInitiaize(xCommand.SelectSingleNode("UserName").InnerText, xCommand.SelectSingleNode("Password").InnerText, (uint)m_nID);
            sKeypress = "Initialize";
        }
        else if (sCommand == "PTZ")
        {
            // The PTZ parser sends its own status texts, so sKeypress stays null here.
            ParsePtzCommand(xCommand.OuterXml);
        }
        else if (sCommand == "StartCamera")
        {
            uint nCamera = GetChildUInt(xCommand, "Camera");
            // The camera starts on the stored monitor and rectangle, not on ones named in the
            // message.
            m_keypadTcpListsnerCallbacks.RequestStartCamera(nCamera, m_nMonitor, m_nRectangle);
            sKeypress = string.Format("Start Camera: {0}", nCamera);
        }
        else if (sCommand == "SelectMonitor")
        {
            uint nMonitor = GetChildUInt(xCommand, "Monitor");
            uint nRectangle = GetChildUInt(xCommand, "Rectangle");
            // Monitor and rectangle come from the message, and selection on the GUI is always
            // requested.
            m_keypadTcpListsnerCallbacks.RequestSelectMonitor(nMonitor, nRectangle, true);
            sKeypress = string.Format("Select Monitor: {0} Rectangle: {1}", nMonitor, nRectangle);
        }
        else if (sCommand == "SelectQuadrant")
        {
            uint nQuadrant = GetChildUInt(xCommand, "Quadrant");
            // The quadrant is applied to the stored monitor.
            m_keypadTcpListsnerCallbacks.RequestSelectQuadrant(m_nMonitor, nQuadrant, true);
            sKeypress = string.Format("Select Quadrant: {0}", nQuadrant);
        }
        else if (sCommand == "StartPlayback")
        {
            uint nSecondsBack = GetChildUInt(xCommand, "SecondsBack");
            // Playback uses all three stored values together with the seconds from the message.
            m_keypadTcpListsnerCallbacks.RequestStartPlayback(m_nMonitor, m_nRectangle, m_nCamera, nSecondsBack);
            sKeypress = string.Format("Start Playback: {0}", nSecondsBack);
        }
        else if (sCommand == "ClearStatus")
        {
            m_keypadTcpListsnerCallbacks.RequestClearStatus();
            sKeypress = "Clear Status";
        }
        else if (sCommand == "StartRecording")
        {
            m_keypadTcpListsnerCallbacks.RequestStartRecording();
            sKeypress = "Start Recording";
        }
        else if (sCommand == "StopRecording")
        {
            m_keypadTcpListsnerCallbacks.RequestStopRecording();
            sKeypress = "Stop Recording";
        }
        else if (sCommand == "AcknowledgeAlarm")
        {
            m_keypadTcpListsnerCallbacks.RequestAcknowledgeAlarm(m_nMonitor, m_nRectangle);
            sKeypress = "Acknowledge Alarm";
        }
        else if (sCommand == "RectanglesMode")
        {
            uint nRectangles = GetChildUInt(xCommand, "Rectangles");
            // Only the presence of FullScreen matters; its content is ignored.
            bool bFullScreen = xCommand.SelectSingleNode("FullScreen") != null;
            m_keypadTcpListsnerCallbacks.RequestChangeRectanglesMode(m_nMonitor, nRectangles, bFullScreen);
            sKeypress = string.Format("Rectangles Mode: {0}", nRectangles);
        }
        else if (sCommand == "PlaybackSpeed")
        {
            // Step is signed, so it may be negative; Speed must be an unsigned number.
            int nStep = Convert.ToInt32(xCommand.SelectSingleNode("Step").InnerText);
            uint nSpeed = GetChildUInt(xCommand, "Speed");
            m_keypadTcpListsnerCallbacks.RequestChangePlaybackSpeed(nStep, nSpeed);
            sKeypress = string.Format("Playback Speed: {0}", nSpeed);
        }
        else if (sCommand == "MovePlayback")
        {
            e_QS_MoveType eMoveType;
            // Matching is exact and case-sensitive. Any other text is logged and returns before a
            // status is sent.
            if (xCommand.InnerText == "FrameBack") eMoveType = e_QS_MoveType.eMoveFrameBack;
            else if (xCommand.InnerText == "FrameForward") eMoveType = e_QS_MoveType.eMoveFrameForward;
            else if (xCommand.InnerText == "Start") eMoveType = e_QS_MoveType.eMoveToStart;
            else if (xCommand.InnerText == "End") eMoveType = e_QS_MoveType.eMoveToEnd;
            else
            {
                Module1.ODS_BASIC(1, "KeypadTcpSocket::ParseXml: Unknown playback move - " + xCommand.OuterXml + "\n", 0, 0, 0, 0);
                return;
            }
            m_keypadTcpListsnerCallbacks.RequestMovePlayback(eMoveType);
            sKeypress = string.Format("Move Playback: {0}", xCommand.InnerText);
        }
        else if (sCommand == "DisplayText")
        {
            uint nQuadrant = GetChildUInt(xCommand, "Quadrant");
            // Arguments are evaluated left to right, so a missing Text element throws before
            // Duration is read, and no callback is made.
            m_keypadTcpListsnerCallbacks.RequestDisplayTextOnMonitor(m_nMonitor, nQuadrant, xCommand.SelectSingleNode("Text").InnerText, GetChildUInt(xCommand, "Duration"));
            sKeypress = "Display Text";
        }
        else if (sCommand == "ClearText")
        {
            m_keypadTcpListsnerCallbacks.RequestClearTextFromMonitor(m_nMonitor, GetChildUInt(xCommand, "Quadrant"));
            sKeypress = "Clear Text";
        }
        else if (sCommand == "StartMacro")
        {
            string sName = xCommand.SelectSingleNode("Name").InnerText;
            m_keypadTcpListsnerCallbacks.RequestStartMacro(sName, GetChildUInt(xCommand, "Id"), xCommand.SelectSingleNode("Site").InnerText);
            sKeypress = string.Format("Start Macro: {0}", sName);
        }
        else if (sCommand == "DisplayMode")
        {
            // Any text other than "Local", for example "Matrix", requests the non-local mode.
            m_keypadTcpListsnerCallbacks.RequestChangeDisplayMode(xCommand.InnerText == "Local");
            sKeypress = string.Format("Display Mode: {0}", xCommand.InnerText);
        }
        else
        {
            // Unknown commands are logged only, and no status text is sent.
            Module1.ODS_BASIC(1, "KeypadTcpSocket::ParseXml: Unknown command - " + xCommand.OuterXml + "\n", 0, 0, 0, 0);
        }

        // Update the status window
        if (sKeypress != null) m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, sKeypress);
    }

    // Reads the number in a child element of a command
    private uint GetChildUInt(XmlNode xCommand, string sChild)
    {
        // Throws if the child is missing, or if its text is not an unsigned 32-bit number; "-1" is
        // one example.
        return Convert.ToUInt32(xCommand.SelectSingleNode(sChild).InnerText);
    }

    private void ParsePtzCommand(string sXml)
    {
        // The scale factors stay 0 when the message has no Pan or Tilt element.
        uint nScaleFactor = 0;
        uint nTiltScaleFactor = 0;

        var bLeft = false;
        var bRight = false;
        var bDown = false;
        var bUp = false;
        var bZoomIn = false;
        var bZoomOut = false;
        var bAuto = false;

        XmlDocument xDoc = new XmlDocument();
        xDoc.XmlResolver = null;
        xDoc.LoadXml(sXml);

        // Pan - Scale Factor and direction
        XmlNode xPan = xDoc.DocumentElement.SelectSingleNode("Pan");

        // Tilt - Scale Factor and direction
        XmlNode xTilt = xDoc.DocumentElement.SelectSingleNode("Tilt");

        // Zoom - direction
        XmlNode xZoom = xDoc.DocumentElement.SelectSingleNode("Zoom");

        if (xPan != null)
        {
            // A Pan element without exactly two child nodes abandons the whole PTZ element, so
            // presets, focus and Stop in the same message are skipped too.
            if (xPan.ChildNodes.Count != 2)
            {
                Module1.ODS_BASIC(1, "KeypadTcpSocket::ParsePtzCommand: Malformed pan command - " + xPan.OuterXml + "\n", 0, 0, 0, 0);
                return;
            }

            XmlNode xPanDir = xPan.SelectSingleNode("Direction");
            // A direction other than Left or Right leaves both flags false, but the speed is still
            // read.
            if (xPanDir.InnerText == "Left")
            {
                bLeft = true;
            }
            else if (xPanDir.InnerText == "Right")
            {
                bRight = true;
            }

            XmlNode xPanSpeed = xPan.SelectSingleNode("PanSpeed");
            // The number is cast to byte, so only its low eight bits are used; for example, 300
            // becomes 44, which gives a scale of 22.
            nScaleFactor = SpeedToSpeedPercent((byte)Convert.ToUInt32(xPanSpeed.InnerText));
        }

        if (xTilt != null)
        {
            if (xTilt.ChildNodes.Count != 2)
            {
                Module1.ODS_BASIC(1, "KeypadTcpSocket::ParsePtzCommand: Malformed tilt command - " + xTilt.OuterXml + "\n", 0, 0, 0, 0);
                return;
            }

            XmlNode xTiltDir = xTilt.SelectSingleNode("Direction");
            if (xTiltDir.InnerText == "Up")
            {
                bUp = true;
            }

            else if (xTiltDir.InnerText == "Down")
            {
                bDown = true;
            }

            XmlNode xTiltSpeed = xTilt.SelectSingleNode("TiltSpeed");
            // Tilt speed follows the same byte cast and scaling as pan speed.
            nTiltScaleFactor = SpeedToSpeedPercent((byte)Convert.ToUInt32(xTiltSpeed.InnerText));
        }

        var xAutoPan = xDoc.DocumentElement.SelectSingleNode("AutoPan");
        // AutoPan is detected by presence only.
        if (xAutoPan != null) bAuto = true;

        if (xZoom != null)
        {
            if (xZoom.InnerText == "In")
            {
                bZoomIn = true;
            }
            else if (xZoom.InnerText == "Out")
            {
                bZoomOut = true;
            }
        }

        // AutoPan takes precedence over every direction, and tilt and zoom are ignored in this
        // branch. With a pan direction present, the pan scale is passed.
        if (bAuto)
        {
            if (bLeft == false && bRight == false)
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZAutoPan, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "Auto Pan");
            }
            else
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZAutoPanScale, nScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "Auto Pan Speed");
            }
        }
        else if (bLeft)
        {
            // Left is tested before Right and Up before Down. In combined moves param1 carries the
            // pan scale and param2 the tilt scale.
            if (bUp)
            {
                if (bZoomIn)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltUpZoomIn, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltUp - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltUpZoomOut, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltUp - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltUp, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltUp");
                }
            }
            else if (bDown)
            {
                if (bZoomIn)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltDownZoomIn, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltDown - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltDownZoomOut, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltDown - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftTiltDown, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - TiltDown");
                }
            }
            else
            {
                if (bZoomIn)
                {
                    // With pan only, param2 is always 0.
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftZoomIn, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeftZoomOut, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanLeft, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanLeft");
                }
            }
        }
        else if (bRight)
        {
            if (bUp)
            {
                if (bZoomIn)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltUpZoomIn, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanRight - TiltUp - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltUpZoomOut, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanRight - TiltUp - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltUp, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanRight - TiltUp");
                }
            }
            else if (bDown)
            {
                if (bZoomIn)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltDownZoomIn, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanRight - TiltDown - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltDownZoomOut, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, "PanRight - TiltDown - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightTiltDown, nScaleFactor, nTiltScaleFactor);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "PanRight - TiltDown");
                }
            }
            else
            {
                if (bZoomIn)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightZoomIn, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "PanRight - ZoomIn");
                }
                else if (bZoomOut)
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRightZoomOut, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "PanRight - ZoomOut");
                }
                else
                {
                    SendPtzCallback(e_QS_PtzCommand.ePTZPanRight, nScaleFactor, 0);
                    m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "PanRight");
                }
            }
        }
        else if (bUp)
        {
            if (bZoomIn)
            {
                // With tilt only, the tilt scale goes in param1.
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltUpZoomIn, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltUp - ZoomIn");
            }
            else if (bZoomOut)
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltUpZoomOut, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltUp - ZoomOut");
            }
            else
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltUp, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltUp");
            }
        }
        else if (bDown)
        {
            if (bZoomIn)
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltDownZoomIn, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltDown - ZoomIn");
            }
            else if (bZoomOut)
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltDownZoomOut, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltDown - ZoomOut");
            }
            else
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZTiltDown, nTiltScaleFactor, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "TiltDown");
            }
        }
        else
        {
            if (bZoomIn)
            {
                // When neither pan nor tilt is set, zoom is sent with zero parameters; with no
                // zoom either, this chain sends nothing.
                SendPtzCallback(e_QS_PtzCommand.ePTZZoomIn, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "ZoomIn");
            }
            else if (bZoomOut)
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZZoomOut, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "ZoomOut");
            }
        }

        // Set preset
        XmlNode xSetPreset = xDoc.DocumentElement.SelectSingleNode("SetPreset");
        // The blocks from here on are independent of the movement chain and of each other. One
        // message can trigger several actions in this fixed order, each with its own callback and
        // status.
        if (xSetPreset != null)
        {
            // A non-numeric preset throws after any movement above has already been sent, and the
            // later blocks are then skipped.
            SendPtzCallback(e_QS_PtzCommand.ePTZSetPreset, Convert.ToUInt32(xSetPreset.InnerText), 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, string.Format("Set Preset: {0}", xSetPreset.InnerText));
        }

        // Call preset
        XmlNode xCallPreset = xDoc.DocumentElement.SelectSingleNode("CallPreset");
        if (xCallPreset != null)
        {
            SendPtzCallback(e_QS_PtzCommand.ePTZCallPreset, Convert.ToUInt32(xCallPreset.InnerText), 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, string.Format("Call Preset: {0}", xCallPreset.InnerText));
        }

        // Focus
        XmlNode xFocus = xDoc.DocumentElement.SelectSingleNode("Focus");
        if (xFocus != null)
        {
            if (xFocus.InnerText == "Near")
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZFocusNear, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Focus Near");
            }
            else if (xFocus.InnerText == "Far")
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZFocusFar, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Focus Far");
            }
        }

        // Iris
        XmlNode xIris = xDoc.DocumentElement.SelectSingleNode("Iris");
        if (xIris != null)
        {
            if (xIris.InnerText == "Open")
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZIrisOpen, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Open Iris");
            }
            else if (xIris.InnerText == "Close")
            {
                SendPtzCallback(e_QS_PtzCommand.ePTZIrisClose, 0, 0);
                m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Close Iris");
            }
        }

        // Aux
        XmlNode xAux = xDoc.DocumentElement.SelectSingleNode("Auxiliary");
        if (xAux != null)
        {
            SendPtzCallback(e_QS_PtzCommand.ePTZCallAux, Convert.ToUInt32(xAux.InnerText), 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(m_sIP, string.Format("Call Aux: {0}", xAux.InnerText));
        }

        // Auto Iris
        var xAutoIris = xDoc.DocumentElement.SelectSingleNode("AutoIris");
        if (xAutoIris != null)
        {
            // The same command is sent each time, whatever the element's content.
            SendPtzCallback(e_QS_PtzCommand.ePTZToggleISF, 0, 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Auto Iris");
        }

        // Lens speed
        var xLensSpeed = xDoc.DocumentElement.SelectSingleNode("LensSpeed");
        if (xLensSpeed != null)
        {
            SendPtzCallback(e_QS_PtzCommand.ePTZCyclePanTiltZoomSpeeds, 0, 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Lens Speed");
        }

        // Stop
        var xStop = xDoc.DocumentElement.SelectSingleNode("Stop");
        if (xStop != null)
        {
            // Stop is handled last, so in a message that also moves the camera, the stop request
            // follows the movement request.
            SendPtzCallback(e_QS_PtzCommand.ePTZStopAll, 0, 0);
            m_keypadTcpListsnerCallbacks.SendCommandKeypress(IP, "Stop All");
        }

    }

    private void SendStatusUpdate()
    {
        // With sequence 5, monitor 2, camera 17 and rectangle 3 after a successful initialisation,
        // the output is <Viconnet_Control><CurrentStatus
        // Sequence="5"><Monitor>2</Monitor><Camera>17</Camera><Rectangle>3</Rectangle></CurrentStatus></Viconnet_Control>.
        string sXml = string.Format("<{0}/>", "Viconnet_Control");
        var xdoc = new XmlDocument();
        XmlNode xStatus;
        XmlNode xCamera;
        XmlNode xRectangle;
        XmlNode xMonitor;
        XmlAttribute xSeq;

        xdoc.LoadXml(sXml);
        var xVic = xdoc.DocumentElement;

        xStatus = xdoc.CreateElement("CurrentStatus");

        xSeq = xdoc.CreateAttribute("Sequence");
        xSeq.InnerText = m_nLastSequence.ToString();
        xStatus.Attributes.Append(xSeq);

        // The Monitor element is included only after a successful initialisation reply.
        if (m_bVmc)
        {
            xMonitor = xdoc.CreateElement("Monitor");
            xMonitor.InnerText = m_nMonitor.ToString();
            xStatus.AppendChild(xMonitor);
        }

        xCamera = xdoc.CreateElement("Camera");
        xCamera.InnerText = m_nCamera.ToString();
        xStatus.AppendChild(xCamera);

        xRectangle = xdoc.CreateElement("Rectangle");
        xRectangle.InnerText = m_nRectangle.ToString();
        xStatus.AppendChild(xRectangle);

        xVic.AppendChild(xStatus);

        // The document goes out in one Send with no separator or length prefix, so the keypad must
        // find message boundaries from the XML itself. Send failures are logged and otherwise
        // ignored.
        byte[] buffer = Encoding.Default.GetBytes(xdoc.InnerXml);
        try { m_keypadSocket.Send(buffer); }
        catch (Exception e) { Module1.ODS_BASIC(1, "KeypadTcpSocket::SendStatusUpdate: Socket->Send threw - " + e.Message + "\n", 0, 0, 0, 0); }
    }

    private void SendDisplayModeStatusUpdate()
    {
        string sXml = string.Format("<{0}/>", "Viconnet_Control");
        var xdoc = new XmlDocument();
        XmlNode xStatus;
        XmlNode xDisplayMode;
        XmlAttribute xSeq;

        xdoc.LoadXml(sXml);
        var xVic = xdoc.DocumentElement;

        xStatus = xdoc.CreateElement("CurrentStatus");

        xSeq = xdoc.CreateAttribute("Sequence");
        xSeq.InnerText = m_nLastSequence.ToString();
        xStatus.Attributes.Append(xSeq);

        xDisplayMode = xdoc.CreateElement("DisplayMode");
        // Any state other than local is reported as Matrix.
        if (m_bIsLocalDisplayMode)
        {
            xDisplayMode.InnerText = "Local";
        }
        else
        {
            xDisplayMode.InnerText = "Matrix";
        }
        xStatus.AppendChild(xDisplayMode);

        xVic.AppendChild(xStatus);

        byte[] buffer = Encoding.Default.GetBytes(xdoc.InnerXml);
        try { m_keypadSocket.Send(buffer); }
        catch (Exception e) { Module1.ODS_BASIC(1, "KeypadTcpSocket::SendStatusUpdate: Socket->Send threw - " + e.Message + "\n", 0, 0, 0, 0); }
    }

    private void SendPtzCallback(e_QS_PtzCommand eCommand, uint nParam1, uint nParam2)
    {
        // Every PTZ action targets the monitor and rectangle stored by the last
        // UpdateCurrentState.
        if (m_keypadTcpListsnerCallbacks != null) m_keypadTcpListsnerCallbacks.RequestPerformPtzAction(m_nMonitor, m_nRectangle, eCommand, nParam1, nParam2);
    }

    private uint SpeedToSpeedPercent(byte nLogicalSpeed)
    {
        uint nScale = 0;
        // Zero maps to 1. Other values are halved, truncated and clamped to 1 to 100: for example,
        // 3 gives 1.5 and then 1, 64 gives 32, and 201 gives 100.5, which clamps to 100.
        if (0 == nLogicalSpeed) nScale = 1;
        else
        {
            double dScale = nLogicalSpeed * 0.5;
            if (dScale >= 100) nScale = 100;
            else if (dScale <= 1) nScale = 1;
            else nScale = (uint)dScale;
        }
        return nScale;
    }
    #endregion

    #region Variables

    private Socket m_keypadSocket;
    /// <summary>
    /// Once true, this flag stays true for the life of the connection.
    /// </summary>
    private bool m_bRecievedInitReply;
    private int m_nID;
    private string m_sIP;
    /// <summary>
    /// This stays 0 until a command arrives with a Sequence attribute, and is echoed in every
    /// status reply.
    /// </summary>
    private int m_nLastSequence;
    private IKeypadTcpListsnerCallbacks m_keypadTcpListsnerCallbacks;
    /// <summary>
    /// Holds received text that does not yet end with a complete request element.
    /// </summary>
    private string m_sXmlBuffer;
    private uint m_nMonitor;
    private uint m_nRectangle;
    private uint m_nCamera;
    private bool m_bIsLocalDisplayMode;
    /// <summary>
    /// Mirrors m_bRecievedInitReply and controls the Monitor element in status replies.
    /// </summary>
    private bool m_bVmc;
    #endregion

    #region Standard IDispose()

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Disposing does not close the socket; the listener closes it when the connection is removed.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
