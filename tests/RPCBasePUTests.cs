/*
 * Exercises the connection bookkeeping of RPCBasePU through TestRPCUnit, a subclass that overrides
 * its hooks and appends each call's arguments to public lists. No sockets are involved. Dispatch
 * feeds a packet in through RPCDispatch and reads back the connection id the unit handed to
 * RPC_RecvBase. Connect, Accept, Disconnect and RPC_Update are called directly on the unit. The
 * assertions compare the recorded lists with the ids and disconnect states the base class is
 * expected to produce.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using zalvano;
using zalvano.RPCIDsPU;
using Xunit;

// インターフェイス1だけを受け付け、受信・ヘルスチェック・切断・イベントを記録するRPCユニット
public class TestRPCUnit : RPCBasePU
{
    public List<ulong> m_Received = new List<ulong>();
    public List<ulong> m_Queried = new List<ulong>();
    public List<KeyValuePair<ulong, DISCONNECT_STATE>> m_Disconnected = new List<KeyValuePair<ulong, DISCONNECT_STATE>>();
    public List<uint> m_Events = new List<uint>();

    public override bool RPC_CheckInterface(uint intf)
    {
        // Only interface 1 is accepted, and the Accept test relies on interface 2 being refused
        // here.
        return intf == 1;
    }

    public List<string> m_Texts = new List<string>();
    public List<uint> m_Messages = new List<uint>();

    public override uint RPC_RecvBase(EndianStream es, uint type, uint intf, ushort sz, ulong conid)
    {
        m_Received.Add(conid);
        // A zero size means the packet has no body, so nothing is read from the stream; Dispatch
        // in the tests always sends size 0.
        if (sz > 0)
        {
            string text;
            uint length;
            cRPC_ID.GetStringFromStream(out text, es, out length);
            m_Texts.Add(text);
        }
        return 0;
    }

    public override MSGPROC_RET_CODE ProcProcessUnitMessage(MessageMeta i_pMeta)
    {
        m_Messages.Add(i_pMeta.id);
        return base.ProcProcessUnitMessage(i_pMeta);
    }

    public override void RPC_QueryHealthCheck(ulong rpcId)
    {
        m_Queried.Add(rpcId);
    }

    protected override void OnDisconnectedRPC(ulong id, DISCONNECT_STATE state)
    {
        m_Disconnected.Add(new KeyValuePair<ulong, DISCONNECT_STATE>(id, state));
        base.OnDisconnectedRPC(id, state);
    }

    protected override void ProcEvent(EVENT i_pEvent)
    {
        // The base ProcEvent is not called, so events are only recorded here.
        m_Events.Add(i_pEvent.type);
    }
}

public class RPCBasePUTests
{
    /// <summary>
    /// Local address used as this unit's own side of every connection in these tests.
    /// </summary>
    private const ulong SELF = 200;

    /// <summary>
    /// xUnit creates a new test-class instance for each test, so every test starts with a fresh
    /// unit and empty lists.
    /// </summary>
    private TestRPCUnit m_Unit = new TestRPCUnit();

    // 相手(peer)からのRPCを受けたことにする
    private ulong Dispatch(uint type, ulong peer)
    {
        // Sends interface 1, size 0 and an empty stream. The id is read from the last entry
        // RPC_RecvBase appended, so this relies on the dispatch reaching that hook.
        m_Unit.RPCDispatch(new EndianStream(), type, 1, 0, SELF, peer);
        return m_Unit.m_Received[m_Unit.m_Received.Count - 1];
    }

    [Fact]
    public void ConnectGivesTheSameIdForTheSameTriple()
    {
        ulong id = m_Unit.Connect(1, 100, SELF, 0);

        Assert.NotEqual(0UL, id);
        // The same interface, peer and self give the same id, and changing only the peer from 100
        // to 101 gives a new one. Connect alone leaves the connection unconfirmed.
        Assert.Equal(id, m_Unit.Connect(1, 100, SELF, 0));
        Assert.NotEqual(id, m_Unit.Connect(1, 101, SELF, 0));
        Assert.Equal(1u, m_Unit.GetInterfaceID(id));
        Assert.False(m_Unit.IsConfirmedRPC(id));
    }

    [Fact]
    public void AcceptOfRefusedInterfaceGivesZero()
    {
        Assert.Equal(0UL, m_Unit.Accept(2, 100, SELF));
        Assert.NotEqual(0UL, m_Unit.Accept(1, 100, SELF));
    }

    [Fact]
    public void ConnectAndReturnConnectConfirm()
    {
        // An incoming RPC_CONNECT from peer 100 confirms the connection, and a later Connect to
        // that peer returns the same id.
        ulong accepted = Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, 100);
        Assert.True(m_Unit.IsConfirmedRPC(accepted));
        Assert.Equal(accepted, m_Unit.Connect(1, 100, SELF, 0));

        ulong connected = m_Unit.Connect(1, 300, SELF, 0);
        // After an outgoing Connect, the RPC_RETURN_CONNECT reply from peer 300 is expected on
        // that same id and confirms it.
        Assert.Equal(connected, Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_RETURN_CONNECT, 300));
        Assert.True(m_Unit.IsConfirmedRPC(connected));
    }

    [Fact]
    public void TemporaryAddressIsItsOwnId()
    {
        // A peer carrying the temporary-address mask is expected to serve as its own connection id
        // and to stay unconfirmed.
        ulong temp = ProcessUnitManager.PUUIDMASK_TEMPADDR | 5;
        Assert.Equal(temp, Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, temp));
        Assert.False(m_Unit.IsConfirmedRPC(temp));
    }

    [Fact]
    public void DisconnectAndDisconnectAllRemove()
    {
        ulong first = Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, 100);
        ulong second = Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, 101);

        m_Unit.Disconnect(first);
        Assert.False(m_Unit.IsConfirmedRPC(first));
        Assert.True(m_Unit.IsConfirmedRPC(second));
        // The test expects the peer address 100 as the recorded key, with state
        // DISCONNECT_STATE_RPC.
        Assert.Equal(new KeyValuePair<ulong, RPCBasePU.DISCONNECT_STATE>(100, RPCBasePU.DISCONNECT_STATE.DISCONNECT_STATE_RPC), m_Unit.m_Disconnected[0]);

        m_Unit.DisconnectAll();
        Assert.False(m_Unit.IsConfirmedRPC(second));
    }

    [Fact]
    public void HealthCheckKeepsAnsweredAndDropsUnanswered()
    {
        ulong answered = Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, 100);
        ulong silent = Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, 101);
        // The test relies on the 20 ms sleep below being longer than the interval set here.
        m_Unit.SetHealthCheckUpdateTime(1);

        m_Unit.RPC_Update();
        // The first update queries both connections in the order they were made; only the first
        // then reports back through EndHealthCheck.
        Assert.Equal(new ulong[] { answered, silent }, m_Unit.m_Queried);
        m_Unit.EndHealthCheck(answered);

        Thread.Sleep(20);
        // The second update drops the connection that never answered, recording peer 101 with
        // DISCONNECT_STATE_RPC_TIMEOUT, and queries the answered one again.
        m_Unit.RPC_Update();
        Assert.True(m_Unit.IsConfirmedRPC(answered));
        Assert.False(m_Unit.IsConfirmedRPC(silent));
        Assert.Equal(new KeyValuePair<ulong, RPCBasePU.DISCONNECT_STATE>(101, RPCBasePU.DISCONNECT_STATE.DISCONNECT_STATE_RPC_TIMEOUT), m_Unit.m_Disconnected[0]);
        Assert.Equal(answered, m_Unit.m_Queried[m_Unit.m_Queried.Count - 1]);
    }

    [Fact]
    public void HealthCheckTakesTheBlocksInTurn()
    {
        // 1ブロック100接続なので、101接続で2ブロックになる
        for (ulong peer = 300; peer <= 400; ++peer)
        {
            Dispatch((uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT, peer);
        }
        m_Unit.SetHealthCheckUpdateTime(1);

        m_Unit.RPC_Update();
        Thread.Sleep(20);
        m_Unit.RPC_Update();
        // Each Dispatch adds one distinct id to m_Received. Equal sorted lists therefore mean the
        // two updates together queried each of the 101 connections exactly once.
        Assert.Equal(m_Unit.m_Received.OrderBy(id => id), m_Unit.m_Queried.OrderBy(id => id));
    }
}
