/*
 * Checks the socket life cycle over real loopback connections. A keypad connecting or closing must
 * raise SocketConnected or SocketDisconnected with control pointer 42 and the peer's IP.
 * StopListening must close open keypads and refuse new connections.
 */
using System.Net.Sockets;
using Xunit;

public class ListenerTests
{
    [Fact]
    public void KeypadConnectingRaisesSocketConnectedWithControlAndIp()
    {
        using var host = new RecordingHost();
        using var client = new TcpClient("127.0.0.1", host.Port);
        Assert.Equal("Connected 42 127.0.0.1", RecordingHost.Next(host.Events));
    }

    [Fact]
    public void KeypadClosingRaisesSocketDisconnected()
    {
        using var host = new RecordingHost();
        new Keypad(host).Dispose();
        Assert.Equal("Disconnected 42 127.0.0.1", RecordingHost.Next(host.Events));
    }

    [Fact]
    public void StopListeningClosesKeypadsAndRefusesConnections()
    {
        var host = new RecordingHost();
        using var keypad = new Keypad(host);
        host.StopListening();
        // A Read that returns 0 bytes means the host closed its end of the connection.
        Assert.Equal(0, keypad.Client.GetStream().Read(new byte[16]));
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", host.Port));
    }
}
