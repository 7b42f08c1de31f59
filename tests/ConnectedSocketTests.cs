/*
 * Runs ConnectedSocket against a real loopback TCP peer. Each test creates the socket through an
 * initialized SocketManager, connects it to a listener on a free port and keeps the accepted peer
 * socket. It then drives SocketManager.Update to check two cases: a large send that is never read
 * does not stall polling, and a peer reset marks the socket destroyed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using zalvano;
using Xunit;

public class ConnectedSocketTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; Connect reads the actual port from LocalEndpoint.
    /// </summary>
    private TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
    private SocketManager m_SocketManager = new SocketManager();
    private Socket m_Peer;

    public ConnectedSocketTests()
    {
        m_Listener.Start();
        m_SocketManager.Initialize();
    }

    public void Dispose()
    {
        m_Peer.Close();
        m_Listener.Stop();
        m_SocketManager.Destroy();
    }

    // 待ち受けにつなぎ、相手側のソケットを受け取る
    private ConnectedSocket Connect(uint i_uiSendBufSize)
    {
        ConnectedSocket socket = m_SocketManager.CreateConnectedSocket(ConnectedSocket.DEFAULT_BUF_SIZE, i_uiSendBufSize);
        socket.Connect("localhost", ((IPEndPoint)m_Listener.LocalEndpoint).Port);
        m_Peer = m_Listener.AcceptSocket();
        // Waits up to 100 × 10 ms for IsConnected, then 50 ms more, and returns the socket even if
        // it never connected.
        for (int i = 0; i < 100 && !socket.IsConnected(); ++i)
        {
            Thread.Sleep(10);
        }
        Thread.Sleep(50);
        return socket;
    }

    [Fact]
    public void SendingMoreThanThePeerReadsDoesNotBlockThePoll()
    {
        // The 32 MiB send buffer lets Post accept the whole payload at once; the peer never reads
        // it, yet three Update frames must finish within 5 seconds.
        const uint SIZE = 32 * 1024 * 1024;
        ConnectedSocket socket = Connect(SIZE);
        Assert.Equal(SIZE, socket.Post(new byte[SIZE], SIZE));

        Task update = Task.Run(() =>
        {
            for (int frame = 0; frame < 3; ++frame)
            {
                m_SocketManager.Update();
            }
        });
        Assert.True(update.Wait(5000));
        Assert.False(socket.IsDestroy());
    }

    [Fact]
    public void PeerResetDestroysTheSocket()
    {
        ConnectedSocket socket = Connect(ConnectedSocket.DEFAULT_BUF_SIZE);
        // Linger enabled with a zero timeout makes Close reset the connection instead of closing
        // it gracefully; the 100 ms wait lets the reset arrive before Update.
        m_Peer.LingerState = new LingerOption(true, 0);
        m_Peer.Close();
        Thread.Sleep(100);

        m_SocketManager.Update();
        Assert.True(socket.IsDestroy());
    }
}
