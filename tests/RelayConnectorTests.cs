/*
 * Runs a RelayConnector against an in-process RelayServer over local sockets and links it to a
 * TestRPCUnit created through a ProcessUnitBank. Each test calls Join to build the connector and
 * unit, starts Setup against the server's port, and then pumps the socket manager and the bank
 * frame by frame through Frames until a condition holds. The tests check registration ids, direct
 * mode, encrypted and compressed delivery, disconnect events and a refused connection. The last
 * test skips the sockets and hands hand-built frames straight to NotifyReceive to check how a
 * receive buffer is split.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using zalvano;
using zalvano.RPCIDsPU;
using Xunit;

public class RelayConnectorTests : IDisposable
{
    private const uint RPC_TEXT = 100;

    // 鍵交換の結果を見るためのコネクタ
    private class TestRelayConnector : RelayConnector
    {
        public TestRelayConnector(bool bCompress) : base(bCompress) { }
        /// <summary>
        /// Exposes the protected m_CryptFlag so tests can wait for its encrypt and compress bits.
        /// </summary>
        public uint CryptFlag { get { return m_CryptFlag; } }
    }

    private class TestFactory : ProcessUnitFactory
    {
        public override ProcessUnit CreateProcessUnit()
        {
            // Makes the bank build a TestRPCUnit, so Join can cast the created unit back to that
            // type.
            return new TestRPCUnit();
        }
    }

    private RelayServer m_Server = new RelayServer();
    private SocketManager m_SocketManager = new SocketManager();
    private ProcessUnitBank m_Bank = new ProcessUnitBank();
    private TestRelayConnector m_Connector;
    private TestRPCUnit m_Unit;

    public RelayConnectorTests()
    {
        // The server is started with port 0, and the tests connect to m_Server.Port rather than to
        // a fixed number.
        m_Server.Start(0);
        m_SocketManager.Initialize();
    }

    public void Dispose()
    {
        // xUnit calls Dispose after each test, so every test gets its own server and socket
        // manager.
        m_SocketManager.Destroy();
        m_Server.Stop();
    }

    // ゲーム側と同じ手順でつなぐ
    private void Join(bool bCompress, bool bDirect)
    {
        m_Connector = new TestRelayConnector(bCompress);
        m_Connector.SetSocketManager(m_SocketManager);
        m_Connector.SetDirectMode(bDirect);
        // CreateProcessUnit returns an id, and GetProcessUnitFromId turns that id back into the
        // unit.
        m_Unit = (TestRPCUnit)m_Bank.GetProcessUnitFromId(m_Bank.CreateProcessUnit(new TestFactory(), false, 0, 0, 0, 0));
        m_Unit.SetRelayConnector(m_Connector);
        // The unit and the connector are linked both ways before any test calls Setup.
        m_Connector.SetProcessUnit(m_Unit);
    }

    private bool Frames(Func<bool> condition)
    {
        // Runs up to 500 frames with a 10 ms sleep each, so a condition gets about five seconds
        // before the helper returns false.
        for (int frame = 0; frame < 500; ++frame)
        {
            m_SocketManager.Update();
            m_Bank.Update();
            if (condition())
            {
                return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    private static EndianStream RpcText(string text)
    {
        EndianStream body = new EndianStream();
        // The length passed is the UTF-8 byte count, which differs from the character count for
        // the Japanese text used below.
        cRPC_ID.SetStringToStream(text, body, (uint)System.Text.Encoding.UTF8.GetByteCount(text));
        PACKET_HEADER header = new PACKET_HEADER();
        header.type = RPC_TEXT;
        header.dadr = 1;
        header.size = (ushort)body.size();
        EndianStream rpc = new EndianStream();
        header.put(rpc);
        // The header comes first and the body follows, forming one RPC packet that RpcFrame wraps
        // further for the raw-receive test.
        rpc.combine(body);
        return rpc;
    }

    [Fact]
    public void RegisteringGivesTheServersClientId()
    {
        Join(false, false);
        m_Connector.Setup(m_Server.Port, "localhost");

        Assert.True(Frames(() => m_Connector.IsEndSetup()));
        // A fresh server is expected to give its first client id 1, and outside direct mode the
        // send id is that same 1.
        Assert.Equal(1UL, m_Connector.ClientID);
        Assert.Equal(1UL, m_Connector.SendPUUID);
    }

    [Fact]
    public void DirectModeTakesTheNotifiedProcessUnitId()
    {
        Join(false, true);
        m_Connector.Setup(m_Server.Port, "localhost");
        Assert.True(Frames(() => m_Connector.IsEndSetup()));
        // In direct mode, setup finishes without a send id; one arrives only after
        // RegistRequestProcessUnit.
        Assert.Equal(ProcessUnitManager.INVALID_PUUID, m_Connector.SendPUUID);

        m_Connector.RegistRequestProcessUnit();
        Assert.True(Frames(() => m_Connector.SendPUUID != ProcessUnitManager.INVALID_PUUID));
        // The expected value is (1 << 20) | 1, which is 1048577.
        Assert.Equal((1UL << 20) | 1, m_Connector.SendPUUID);
    }

    [Fact]
    public void CompressedEncryptedTextComesBackWhole()
    {
        Join(true, false);
        m_Connector.Setup(m_Server.Port, "localhost");
        // The test sends nothing until CryptFlag holds exactly the encrypt and compress bits.
        Assert.True(Frames(() => m_Connector.CryptFlag == (uint)(ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT | ZALVANO_CONST.ZALVANO_CRYPTO_COMPRESS)));

        // The phrase has 8 three-byte characters plus 20 ASCII bytes, so 200 repeats give 8800
        // UTF-8 bytes of repetitive text. That still fits the ushort size field.
        string text = string.Concat(Enumerable.Repeat("圧縮できる長い文 compressible text. ", 200));
        ulong conid = m_Unit.Connect(1, 77, m_Connector.SendPUUID, 0);
        // The packet is addressed to peer 77 from the connector's send id, and the test expects it
        // to reach the unit on the connection opened just above.
        m_Unit.RPCSendPUBase(RpcText(text), 77, m_Connector.SendPUUID);

        Assert.True(Frames(() => m_Unit.m_Texts.Count > 0));
        Assert.Equal(text, m_Unit.m_Texts[0]);
        Assert.Equal(conid, m_Unit.m_Received[0]);
    }

    [Fact]
    public void ServerCloseGivesDisconnectEvent()
    {
        Join(false, false);
        m_Connector.Setup(m_Server.Port, "localhost");
        // The server is stopped only after CryptFlag has become nonzero.
        Assert.True(Frames(() => m_Connector.CryptFlag != 0));

        m_Server.Stop();
        // Stopping the server is expected to reach the unit through ProcEvent as
        // PU_EVENT_NOTIFY_DISCONNECTED_SOCKET.
        Assert.True(Frames(() => m_Unit.m_Events.Contains((uint)ProcessUnit.PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET)));
        Assert.False(m_Connector.IsAliveSocket());
    }

    [Fact]
    public void SetupWithNoServerDoesNotFinish()
    {
        // Port 0 makes the system choose a free port, and stopping the listener leaves nothing
        // accepting on it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Join(false, false);
        m_Connector.Setup(port, "localhost");
        // Only the socket manager is pumped, for 50 frames of 10 ms, and setup must still be
        // unfinished afterwards.
        for (int frame = 0; frame < 50; ++frame)
        {
            m_SocketManager.Update();
            Thread.Sleep(10);
        }
        Assert.False(m_Connector.IsEndSetup());
    }

    private static byte[] Frame(uint type, EndianStream body)
    {
        PACKET_HEADER header = new PACKET_HEADER();
        header.type = type;
        header.size = (ushort)body.size();
        EndianStream frame = new EndianStream();
        header.put(frame);
        frame.combine(body);
        // Only the first size() bytes of the buffer are taken as the frame.
        return frame.getBuffer().Take((int)frame.size()).ToArray();
    }

    private static byte[] RpcFrame(string text)
    {
        EndianStream rpc = RpcText(text);
        PACKET_HEADER inner = new PACKET_HEADER();
        inner.type = (uint)PACKET_TYPE_LIB.PKTTYPE_PNW_RPC_MESSAGE;
        inner.size = (ushort)rpc.size();
        EndianStream message = new EndianStream();
        inner.put(message);
        message.combine(rpc);
        // Uses two layers: the RPC packet sits inside a PKTTYPE_PNW_RPC_MESSAGE header, which sits
        // inside a NORMAL_MESSAGE frame.
        return Frame((uint)COMMID.NORMAL_MESSAGE, message);
    }

    [Fact]
    public void FramesAreSplitBackToBack()
    {
        Join(false, false);
        byte[] plain = Frame((uint)COMMID.PLAIN_MESSAGE, new EndianStream(new byte[] { 1, 2, 3 }, 3));
        // The data holds two RPC frames around a frame of type 0xFFFF, followed by only the first
        // 10 bytes of a plain frame.
        byte[] data = RpcFrame("one").Concat(Frame(0xFFFF, new EndianStream(new byte[] { 9 }, 1)))
            .Concat(RpcFrame("two")).Concat(plain.Take(10)).ToArray();
        DataBuffer buffer = new DataBuffer(4096);
        buffer.CopyBuf(data, (uint)data.Length);

        // NotifyReceive gets no socket. The test expects it to take the complete frames and leave
        // the 10 incomplete bytes as the buffer position.
        Assert.Equal(Connector.CONNECTOR_RET_CODE.OK, m_Connector.NotifyReceive(null, buffer));
        Assert.Equal(10u, buffer.GetPos());
        byte[] rest = plain.Skip(10).ToArray();
        buffer.CopyBuf(rest, (uint)rest.Length);
        m_Connector.NotifyReceive(null, buffer);
        // Once the remaining bytes are added, the plain frame is complete and the buffer position
        // is back to 0.
        Assert.Equal(0u, buffer.GetPos());

        m_Bank.Update();
        m_Bank.Update();
        Assert.Equal(new string[] { "one", "two" }, m_Unit.m_Texts);
        // The test expects the 0xFFFF frame to produce neither text nor message, while the plain
        // frame arrives as a PLAIN_MESSAGE message.
        Assert.Equal(new uint[] { (uint)PACKET_TYPE_LIB.PKTTYPE_PNW_RPC_MESSAGE, (uint)PACKET_TYPE_LIB.PKTTYPE_PNW_RPC_MESSAGE, (uint)COMMID.PLAIN_MESSAGE }, m_Unit.m_Messages);
    }
}
