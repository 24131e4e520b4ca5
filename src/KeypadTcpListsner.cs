/*
 * Accepts TCP connections from keypads on one port and runs one background thread that waits on
 * the listening socket and every keypad socket together. That thread accepts new connections and
 * hands readable sockets to their KeypadTcpSocket objects. The shared m_socketsList is guarded
 * with Monitor.TryEnter and a 10-second timeout; a call that cannot get the lock logs and skips
 * its work. Connects, disconnects and keypress texts reach the GUI as events that carry the opaque
 * control pointer and a short-lived ANSI string. The class is also the callbacks object of every
 * keypad, so decoded requests arrive in its overridable Request methods.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

public unsafe partial class KeypadTcpListsner : IKeypadTcpListsnerCallbacks, IDisposable
{
    #region Delegates &  Events

    // Declare our events
    public delegate void SocketChangedEventHandler(void* pControl, sbyte* pszSocketIP);
    public delegate void CommandKeypressEventHandler(void* pControl, sbyte* pszKeypress);

    // The SocketConnected event notifies Valnebex.TcpKeypad that the keypad has connected to us
    public event SocketChangedEventHandler SocketConnected;
    protected void raise_SocketConnected(void* pControl, sbyte* pszSocketIP)
    {
        // The event is copied into a local before the null check, so a handler removed on another
        // thread between the check and the call cannot cause a null invocation; the other raise
        // methods follow the same pattern.
        SocketChangedEventHandler handler = SocketConnected;
        if (handler != null) handler(pControl, pszSocketIP);
    }

    // The SocketDisconnected event notifies ixlaDex that the keypad has disconnected from us
    public event SocketChangedEventHandler SocketDisconnected;
    protected void raise_SocketDisconnected(void* pControl, sbyte* pszSocketIP)
    {
        SocketChangedEventHandler handler = SocketDisconnected;
        if (handler != null) handler(pControl, pszSocketIP);
    }

    // The CommandKeypress event lets Valnebex.TcpKeypad know which command a keypad has sent
    public event CommandKeypressEventHandler CommandKeypress;
    protected void raise_CommandKeypress(void* pControl, sbyte* pszKeypress)
    {
        CommandKeypressEventHandler handler = CommandKeypress;
        if (handler != null) handler(pControl, pszKeypress);
    }

    #endregion Delegates & Events

    #region Public methods

    // Constructor - keeps the GUI control handed back in every event and whether keypresses are displayed
    public KeypadTcpListsner(void* pControl, bool bDisplayKeypress)
    {
        // The pointer is never dereferenced here; it is handed back unchanged as the first
        // argument of every event this class raises.
        m_pControl = pControl;
        m_bDisplayKeypress = bDisplayKeypress;
        m_socketsList = new List<KeypadTcpSocket>();
    }

    // Starts listening for keypads on the given port of all addresses
    public bool StartListening(int nPort)
    {
        try
        {
            // IPAddress.Any binds every local interface. A port that is in use or not permitted
            // throws, the exception is logged, false is returned and the thread is never started.
            m_tcpListener = new TcpListener(IPAddress.Any, nPort);
            m_tcpListener.Start();
        }
        catch (Exception e)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::StartListening: Exception: " + e.Message + "\n", 0, 0, 0, 0);
            return false;
        }

        // The flag must be set before the thread starts, otherwise the thread's while loop would
        // exit at once.
        m_bRunning = true;
        m_listeningThread = new Thread(new ThreadStart(this.ListeningThread));
        // As a background thread it does not keep the process alive if StopListening is never
        // called.
        m_listeningThread.IsBackground = true;
        m_listeningThread.Start();
        return true;
    }

    // Stops the listening thread and closes the listening and keypad sockets
    public void StopListening()
    {
        // Clearing the flag makes the thread leave its loop after the current Select, which waits
        // at most 100 ms, so Join returns shortly afterwards.
        m_bRunning = false;
        if (m_listeningThread != null) m_listeningThread.Join();
        // The listener is stopped only after Join, so the thread is no longer selecting on or
        // accepting from its socket.
        if (m_tcpListener != null) m_tcpListener.Stop();

        // If the lock cannot be had within 10 seconds, the keypad sockets stay open and the list
        // is left unchanged.
        bool bGotLock = System.Threading.Monitor.TryEnter(m_socketsList, 10000);
        if (!bGotLock)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::StopListening: Waited too much time to get lock for m_socketsList\n", 0, 0, 0, 0);
        }
        else
        {
            // The sockets are closed directly, so no SocketDisconnected event is raised for these
            // keypads.
            foreach (var pSocket in m_socketsList) pSocket.Socket.Close();
            m_socketsList.Clear();
            System.Threading.Monitor.Exit(m_socketsList);
        }
    }

    #endregion

    #region Interface Callbacks

    //
    // RequestInitiaize - Interface callback to request the keypad to be initialized with a user name and password
    //
    public virtual void RequestInitiaize(string sUserName, string sPassword, uint nContextId)
    {
    }

    //
    // RequestPerformPtzAction - Interface callback to request a PTZ action on the camera of a monitor rectangle
    //
    public virtual void RequestPerformPtzAction(uint nMonitor, uint nRect, e_QS_PtzCommand eCommand, uint nParam1, uint nParam2)
    {
    }

    //
    // RequestStartCamera - Interface callback to request a camera to be started on a monitor rectangle
    //
    public virtual void RequestStartCamera(uint nCameraId, uint nMonitorId, uint nRectangleId)
    {
    }

    //
    // RequestSelectMonitor - Interface callback to request a monitor and rectangle to be selected
    //
    public virtual void RequestSelectMonitor(uint nMonitor, uint nRect, bool bSelectOnGui)
    {
    }

    //
    // RequestSelectQuadrant - Interface callback to request a quadrant of a monitor to be selected
    //
    public virtual void RequestSelectQuadrant(uint nMonitor, uint nQuadrantId, bool bSelectOnGui)
    {
    }

    //
    // RequestStartPlayback - Interface callback to request playback of a camera to be started some seconds back
    //
    public virtual void RequestStartPlayback(uint nMonitor, uint nRect, uint nCameraId, uint nSecondsBack)
    {
    }

    //
    // RequestClearStatus - Interface callback to request the status display to be cleared
    //
    public virtual void RequestClearStatus()
    {
    }

    //
    // RequestStartRecording - Interface callback to request recording to be started
    //
    public virtual void RequestStartRecording()
    {
    }

    //
    // RequestStopRecording - Interface callback to request recording to be stopped
    //
    public virtual void RequestStopRecording()
    {
    }

    //
    // RequestAcknowledgeAlarm - Interface callback to request the alarm on a monitor rectangle to be acknowledged
    //
    public virtual void RequestAcknowledgeAlarm(uint nMonitor, uint nRect)
    {
    }

    //
    // RequestChangeRectanglesMode - Interface callback to request the number of rectangles on a monitor to be changed
    //
    public virtual void RequestChangeRectanglesMode(uint nMonitor, uint nRectangles, bool bFullScreen)
    {
    }

    //
    // RequestChangePlaybackSpeed - Interface callback to request the playback speed to be changed
    //
    public virtual void RequestChangePlaybackSpeed(int nStep, uint nSpeed)
    {
    }

    //
    // RequestMovePlayback - Interface callback to request the playback position to be moved
    //
    public virtual void RequestMovePlayback(e_QS_MoveType eMoveType)
    {
    }

    //
    // RequestDisplayTextOnMonitor - Interface callback to request text to be displayed on a monitor
    //
    public virtual void RequestDisplayTextOnMonitor(uint nMonitorId, uint nQuadrant, string sText, uint nDuration)
    {
    }

    //
    // RequestClearTextFromMonitor - Interface callback to request the displayed text on a monitor to be cleared
    //
    public virtual void RequestClearTextFromMonitor(uint nMonitorId, uint nQuadrant)
    {
    }

    //
    // RequestStartMacro - Interface callback to request a macro to be started
    //
    public virtual void RequestStartMacro(string sMacroName, uint nMacroId, string sSiteName)
    {
    }

    //
    // RequestChangeDisplayMode - Interface callback to request the display mode to be changed between local and matrix
    //
    public virtual void RequestChangeDisplayMode(bool bIsLocalDisplayMode)
    {
    }

    // This function called by the keypad object to update the commands status
    // on the status window
    public virtual void SendCommandKeypress(string sIP, string sCommand)
    {
        // Update the status display
        if (m_bDisplayKeypress)
        {
            // The format "hh" gives a 12-hour hour. For example, a "Clear Status" command at
            // 14:05:09.123 is shown as "02:05:09.123:Clear Status".
            var now = DateTime.Now;
            string szText = String.Format("{0}:{1}", now.ToString("hh:mm:ss.fff"), sCommand);
            // The unmanaged copy is freed as soon as the event returns, so a handler may use the
            // pointer only during its call and must copy the text if it needs to keep it.
            var pStr = Marshal.StringToHGlobalAnsi(szText);
            var pszText = (sbyte*)pStr.ToPointer();
            raise_CommandKeypress(m_pControl, pszText);
            Marshal.FreeHGlobal(pStr);
        }
    }

    // Callback to signal that an action we requested has completed
    // We only look for a completion on intialize to see if the keypad supports VMC
    public void HandleActionCompleted(uint nMessageType, e_QS_RESULT CompletionCode, uint nMsgContextID)
    {
        // If the lock is not obtained within 10 seconds, the completion is logged and dropped, and
        // the keypad keeps its previous initialisation state.
        bool bGotLock = System.Threading.Monitor.TryEnter(m_socketsList, 10000);
        if (!bGotLock)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::HandleActionCompleted: Waited too much time to get lock for m_socketsList\n", 0, 0, 0, 0);
        }
        else
        {
            // Handle initialise action
            if (nMessageType == 13006)
            {
                // Find existing socket info object
                foreach (var pSocketInfo in m_socketsList)
                {
                    // Only message type 13006 is acted on; all other types are ignored. The
                    // context ID is matched against keypad IDs because KeypadTcpSocket passes its
                    // ID as nContextId in RequestInitiaize.
                    if (pSocketInfo.ID == (int)nMsgContextID)
                    {
                        // Any result other than eOK is passed on as a failure.
                        pSocketInfo.HandleInitializeReply(CompletionCode == e_QS_RESULT.eOK);
                        break;
                    }
                }
            }
            System.Threading.Monitor.Exit(m_socketsList);
        }
    }

    // This function called by the GUI object to update the current state
    public void UpdateCurrentState(uint nMonitor, uint nRectangle, uint nCamera, bool bIsLocalMonitorMode)
    {
        // The new state is sent to every keypad while the lock is held, so each send, which can
        // take up to the 2.5-second send timeout, lengthens the time the list stays locked.
        bool bGotLock = System.Threading.Monitor.TryEnter(m_socketsList, 10000);
        if (!bGotLock)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::UpdateCurrentState: Waited too much time to get lock for m_socketsList\n", 0, 0, 0, 0);
        }
        else
        {
            foreach (var it in m_socketsList) it.UpdateCurrentState(nMonitor, nRectangle, nCamera, bIsLocalMonitorMode);
            System.Threading.Monitor.Exit(m_socketsList);
        }
    }

    #endregion Interface Calbacks

    #region Private methods
    // Lookup the control object by it's socket
    private KeypadTcpSocket FindKeypadTcpSocket(Socket socket)
    {
        // This compares references. It returns null when the socket has already been removed, and
        // callers treat that as nothing to do.
        foreach (var pSocket in m_socketsList)
        {
            if (pSocket.Socket == socket) return pSocket;
        }
        return null;
    }

    // Accepts a new connection request for the listening socket
    private bool AcceptNewSocket()
    {
        // Find a free control object
        KeypadTcpSocket pControl = null;

        Socket pSocket = null;
        string sIP = string.Empty;

        // Accepting happens under the list lock, so the new entry is in the list before any other
        // locked method can walk it.
        bool bGotLock = System.Threading.Monitor.TryEnter(m_socketsList, 10000);
        if (!bGotLock)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::AcceptNewSocket: Waited too much time to get lock for m_socketsList\n", 0, 0, 0, 0);
            return false;
        }
        try
        {
            // Accept the socket
            pSocket = m_tcpListener.AcceptSocket();

            // Get the keypad IP
            IPEndPoint endPoint = (IPEndPoint)pSocket.RemoteEndPoint;
            // The address string is kept in the new entry and is later used as the text of the
            // connect and disconnect events.
            sIP = endPoint.Address.ToString();
            Module1.ODS_BASIC(128, "KeypadTcpListsner::AcceptNewSocket - Got new connection from - " + sIP + "\n", 0, 0, 0, 0);

            // Set up the socket as we want it
            pSocket.ReceiveBufferSize = 65535;
            // A send that cannot complete within 2.5 seconds throws, and the keypad status senders
            // catch and log that exception.
            pSocket.SendTimeout = 2500;

            pControl = new KeypadTcpSocket(this);
            pControl.Socket = pSocket;
            // IDs start at 1, rise with each accepted connection and are never reused within one
            // listener.
            m_nSocketId++;
            pControl.ID = (int)m_nSocketId;
            pControl.IP = sIP;
            // A disconnection found while reading is routed back here, so the entry is removed and
            // the GUI is told.
            pControl.SocketDisconnected += new EventHandler(this.OnSocketDisconnected);
            m_socketsList.Add(pControl);

            // Notify the GUI that we got a new socket
            var pStr = Marshal.StringToHGlobalAnsi(sIP);
            var pszIP = (sbyte*)pStr.ToPointer();
            // The GUI event is raised while the list lock is still held.
            raise_SocketConnected(m_pControl, pszIP);
            Marshal.FreeHGlobal(pStr);
        }
        catch (Exception e)
        {
            // The lock is released on both the failure path and the success path, because this
            // method took it directly rather than through a lock statement.
            Module1.ODS_BASIC(1, "KeypadTcpListsner::AcceptNewSocket: Exception: " + e.Message + "\n", 0, 0, 0, 0);
            // Clean up
            System.Threading.Monitor.Exit(m_socketsList);
            return false;
        }
        System.Threading.Monitor.Exit(m_socketsList);
        return true;
    }

    // Waits for new connections and for data from the keypads until we stop running
    private void ListeningThread()
    {
        while (m_bRunning)
        {
            // The list is rebuilt on every pass because Select removes non-readable sockets from
            // it and keypads come and go. Select waits up to 100000 microseconds (100 ms).
            var readList = new List<Socket>();
            readList.Add(m_tcpListener.Server);
            foreach (var pControl in m_socketsList) readList.Add(pControl.Socket);

            // Wake up now and then to see if we should stop
            try { Socket.Select(readList, null, null, 100000); }
            catch (Exception e)
            {
                // A failed Select is only logged; the loop starts a new pass, checking m_bRunning
                // first.
                Module1.ODS_BASIC(1, "KeypadTcpListsner::ListeningThread: Select threw - " + e.Message + "\n", 0, 0, 0, 0);
                continue;
            }

            foreach (var pSocket in readList)
            {
                // A readable listening socket means a connection is pending, so AcceptSocket
                // returns without blocking.
                if (pSocket == m_tcpListener.Server) AcceptNewSocket();
                else HandleSocketEvent(pSocket);
            }
        }
    }

    // Removes a disconnected keypad and notifies the GUI
    private void RemoveExistingSocket(Socket pSocket)
    {
        // If the lock cannot be had, the socket stays open and in the list.
        bool bGotLock = System.Threading.Monitor.TryEnter(m_socketsList, 10000);
        if (!bGotLock)
        {
            Module1.ODS_BASIC(1, "KeypadTcpListsner::RemoveExistingSocket: Waited too much time to get lock for m_socketsList\n", 0, 0, 0, 0);
            return;
        }

        // Only the first call for a socket removes it and raises the event; a repeat call finds
        // nothing and does nothing.
        var pControl = FindKeypadTcpSocket(pSocket);
        if (pControl != null)
        {
            m_socketsList.Remove(pControl);
            // Once removed and closed, the socket is left out of the listening thread's next
            // Select pass.
            pSocket.Close();

            // Notify the GUI that the keypad has gone
            var pStr = Marshal.StringToHGlobalAnsi(pControl.IP);
            var pszIP = (sbyte*)pStr.ToPointer();
            raise_SocketDisconnected(m_pControl, pszIP);
            Marshal.FreeHGlobal(pStr);
        }
        System.Threading.Monitor.Exit(m_socketsList);
    }

    // This function handles a tcp packet event for an existing connection
    private void HandleSocketEvent(Socket pSocket)
    {
        // Sockets that are no longer in the list are ignored.
        var pControl = FindKeypadTcpSocket(pSocket);
        if (pControl != null) pControl.HandleSocketReadEvent();
    }
    // Event handler for SocketInfo's SocketDisconnect event
    private void OnSocketDisconnected(object sender, EventArgs e)
    {
        // This handler is attached only in AcceptNewSocket, so the sender is always a
        // KeypadTcpSocket created there.
        KeypadTcpSocket pControl = (KeypadTcpSocket)sender;

        Module1.ODS_BASIC(128, "KeypadTcpListsner::OnSocketDisconnected - Got disconnection from - " + pControl.IP + "\n", 0, 0, 0, 0);

        // Remove the socket info from its list
        RemoveExistingSocket(pControl.Socket);
    }
    #endregion

    #region Variables

    /// <summary>
    /// Written by StartListening and StopListening and read by the listening thread as its loop
    /// condition.
    /// </summary>
    private bool m_bRunning;
    private TcpListener m_tcpListener;
    private Thread m_listeningThread;
    /// <summary>
    /// Last ID handed out; 0 until the first connection.
    /// </summary>
    private uint m_nSocketId;
    private AutoResetEvent m_syncEvent;
    private AutoResetEvent m_threadEvent;
    /// <summary>
    /// Shared by the listening thread and the public methods; the list object itself is also the
    /// lock.
    /// </summary>
    private List<KeypadTcpSocket> m_socketsList;
    private void* m_pControl;
    /// <summary>
    /// When false, SendCommandKeypress raises nothing.
    /// </summary>
    private bool m_bDisplayKeypress;
    #endregion

    #region Standard IDispose()

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Disposing releases nothing here; the thread and the sockets end only through StopListening.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
