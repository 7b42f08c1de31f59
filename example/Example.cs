// エンジンとゲームの役をする例:
//   uv SPEED TIME...                                  UVanim と UVanim_V を動かし、オフセットを表示する
//   relay HOST PORT [compress] [direct] TEXT...       リレーサーバにつなぎ、RPCでテキストを送って戻りを表示する
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using zalvano;
using zalvano.RPCIDsPU;

public class Example
{
    // この例のRPC種別
    public const uint RPC_TEXT = 100;
    /// <summary>
    /// Sent with an empty body by RPC_QueryHealthCheck; when a packet of this type is received,
    /// RPC_RecvBase ends the health check.
    /// </summary>
    public const uint RPC_HEALTH_CHECK = 101;

    /// <summary>
    /// Checked by RPC_CheckInterface and passed to Connect as the interface of the connection.
    /// </summary>
    public const uint INTERFACE_ID = 1;
    /// <summary>
    /// Destination PU id given to Connect together with the connector's SendPUUID.
    /// </summary>
    public const ulong DEST_PUUID = 2;

    // RPCを送受信するゲーム側のPU
    private class ExampleUnit : RPCBasePU
    {
        /// <summary>
        /// Relay's loop reads these flags: it finishes once m_TextCount reaches the number of texts
        /// sent and m_bHealthChecked is set, and m_bDisconnected decides the exit code.
        /// </summary>
        public int m_TextCount = 0;
        public bool m_bHealthChecked = false;
        public bool m_bDisconnected = false;

        /// <summary>
        /// Answers on the same rpcid with an empty body, typed RETURN_CONNECT when bReturn is set
        /// and CONNECT otherwise, and always returns 0.
        /// </summary>
        public override uint RPC_ConnectRequestBase(ulong rpcid, uint intf_id, ulong any_key, bool bReturn)
        {
            Send(rpcid, (uint)(bReturn ? RPC_PACKET_TYPE_VALUE.RPC_RETURN_CONNECT : RPC_PACKET_TYPE_VALUE.RPC_CONNECT), new EndianStream());
            return 0;
        }

        public override bool RPC_CheckInterface(uint intf)
        {
            return intf == INTERFACE_ID;
        }

        /// <summary>
        /// Puts an empty RPC_HEALTH_CHECK packet on the connection; when one comes back,
        /// RPC_RecvBase calls EndHealthCheck and sets m_bHealthChecked.
        /// </summary>
        public override void RPC_QueryHealthCheck(ulong rpcId)
        {
            Console.WriteLine("health check sent on 0x{0:X}", rpcId);
            Send(rpcId, RPC_HEALTH_CHECK, new EndianStream());
        }

        public void SendText(ulong conid, string text)
        {
            EndianStream body = new EndianStream();
            // The length passed is the UTF-8 byte count, not the character count: "こんにちは" passes
            // 15, and SetStringToStream writes 4 + 15 = 19 bytes.
            cRPC_ID.SetStringToStream(text, body, (uint)Encoding.UTF8.GetByteCount(text));
            Send(conid, RPC_TEXT, body);
        }

        // RPCのPACKET_HEADER(種別、dadrにインターフェイス)を付けて送る
        private void Send(ulong conid, uint type, EndianStream body)
        {
            ulong dstID = 0, srcID = 0, id = 0;
            // ResolveSendID(conid) runs first, and then GetSendID fills dstID and srcID, which are
            // handed to RPCSendPUBase.
            ResolveSendID(conid);
            GetSendID(ref dstID, ref srcID, ref id);

            // The header is written first and the body is appended after it; size holds only the
            // body length, so a 5-byte body gives size 5 whatever the header takes.
            PACKET_HEADER header = new PACKET_HEADER();
            header.type = type;
            header.dadr = GetInterfaceID(conid);
            header.size = (ushort)body.size();
            EndianStream rpc = new EndianStream();
            header.put(rpc);
            rpc.combine(body);
            RPCSendPUBase(rpc, dstID, srcID);
        }

        /// <summary>
        /// Only RPC_TEXT bodies are parsed, so every other type is logged with an empty text;
        /// m_TextCount counts each text received, and Relay compares it with the number of texts it
        /// sent.
        /// </summary>
        public override uint RPC_RecvBase(EndianStream es, uint type, uint intf, ushort sz, ulong conid)
        {
            string text = "";
            if (type == RPC_TEXT)
            {
                uint length;
                cRPC_ID.GetStringFromStream(out text, es, out length);
                m_TextCount++;
            }
            Console.WriteLine("recv RPC type={0} interface={1} connection=0x{2:X} text=\"{3}\"", type, intf, conid, text);
            if (type == RPC_HEALTH_CHECK)
            {
                EndHealthCheck(conid);
                m_bHealthChecked = true;
                Console.WriteLine("health check answered on 0x{0:X}", conid);
            }
            return 0;
        }

        /// <summary>
        /// Every event is decoded as PACKET_CLC_CONDISCONNECTED and sets m_bDisconnected, whatever
        /// its type.
        /// </summary>
        protected override void ProcEvent(EVENT i_pEvent)
        {
            PACKET_CLC_CONDISCONNECTED packet = new PACKET_CLC_CONDISCONNECTED();
            packet.get(new EndianStream(i_pEvent.param, (uint)i_pEvent.param.Length));
            Console.WriteLine("event {0} (client id {1})", (PU_EVENT)i_pEvent.type, packet.clientId);
            m_bDisconnected = true;
        }
    }

    private class ExampleFactory : ProcessUnitFactory
    {
        public override ProcessUnit CreateProcessUnit()
        {
            return new ExampleUnit();
        }
    }

    /// <summary>
    /// "uv" needs a speed, and "relay" needs a host and a port; any other input prints the usage
    /// and returns 2.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "uv")
        {
            return UV(args);
        }
        if (args.Length >= 3 && args[0] == "relay")
        {
            return Relay(args);
        }
        Console.WriteLine("usage: uv SPEED TIME... | relay HOST PORT [compress] [direct] TEXT...");
        return 2;
    }

    /// <summary>
    /// Each animation gets its own Renderer and Material so that their offsets are kept apart. For
    /// each TIME argument, the host sets Time.time, updates both animations and prints the
    /// "_MainTex" offsets to four decimals. For example, "uv 0.5 1 2" prints two lines, for times 1
    /// and 2.
    /// </summary>
    private static int UV(string[] args)
    {
        // InvariantCulture makes "0.5" parse the same under any locale.
        float speed = float.Parse(args[1], CultureInfo.InvariantCulture);
        UVanim uv = new UVanim();
        uv.scrollSpeed = speed;
        uv.renderer = new Renderer();
        uv.renderer.material = new Material();
        UVanim_V uvV = new UVanim_V();
        uvV.scrollSpeed = speed;
        uvV.renderer = new Renderer();
        uvV.renderer.material = new Material();

        foreach (string time in args.Skip(2))
        {
            Time.time = float.Parse(time, CultureInfo.InvariantCulture);
            uv.Update();
            uvV.Update();
            Vector2 offset = uv.renderer.material.GetTextureOffset("_MainTex");
            Vector2 offsetV = uvV.renderer.material.GetTextureOffset("_MainTex");
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "time {0}: UVanim ({1:0.####}, {2:0.####}) UVanim_V ({3:0.####}, {4:0.####})",
                Time.time, offset.x, offset.y, offsetV.x, offsetV.y));
        }
        return 0;
    }

    private static int Relay(string[] args)
    {
        string host = args[1];
        int port = int.Parse(args[2]);
        // Remove takes out the first "compress" and the first "direct" wherever they stand and
        // reports whether each was found; every word left is sent as its own text. For example,
        // "relay localhost 9000 hi compress there" gives bCompress true and the texts "hi" and
        // "there".
        List<string> rest = args.Skip(3).ToList();
        bool bCompress = rest.Remove("compress");
        bool bDirect = rest.Remove("direct");

        SocketManager socketManager = new SocketManager();
        socketManager.Initialize();
        RelayConnector connector = new RelayConnector(bCompress);
        connector.SetSocketManager(socketManager);
        if (bDirect)
        {
            connector.SetDirectMode(true);
        }
        // The unit is created through the bank so that bank.Update drives it; unit and connector
        // are linked both ways before Setup(port, host) is called.
        ProcessUnitBank bank = new ProcessUnitBank();
        ExampleUnit unit = (ExampleUnit)bank.GetProcessUnitFromId(bank.CreateProcessUnit(new ExampleFactory(), false, 0, 0, 0, 0));
        unit.SetRelayConnector(connector);
        connector.SetProcessUnit(unit);
        connector.Setup(port, host);
        unit.SetHealthCheckUpdateTime(1000);

        DateTime start = DateTime.Now;
        bool bRequested = false;
        ulong conid = 0;
        bool bSent = false;
        // Each pass pumps the sockets, the units and the RPC state, then acts on one phase:
        // waiting for setup and a connection id, sending the texts once the connection is
        // confirmed, or finishing when every text and the health check have come back.
        while (true)
        {
            socketManager.Update();
            bank.Update();
            unit.RPC_Update();

            if (unit.m_bDisconnected)
            {
                return 1;
            }
            // The 5-second limit applies only while no connection id exists; the later phases wait
            // with no time limit.
            if (conid == 0)
            {
                // In direct mode, the PU registration is requested once, after setup ends; Connect
                // then waits until SendPUUID becomes valid.
                if (connector.IsEndSetup() && bDirect && !bRequested)
                {
                    connector.RegistRequestProcessUnit();
                    bRequested = true;
                }
                if (connector.IsEndSetup() && connector.SendPUUID != ProcessUnitManager.INVALID_PUUID)
                {
                    Console.WriteLine("registered: client id {0}, SendPUUID 0x{1:X}", connector.ClientID, connector.SendPUUID);
                    conid = unit.Connect(INTERFACE_ID, DEST_PUUID, connector.SendPUUID, 0);
                }
                else if ((DateTime.Now - start).TotalSeconds > 5)
                {
                    Console.WriteLine("setup did not finish within 5 seconds (no relay server at {0}:{1}?)", host, port);
                    return 1;
                }
            }
            else if (!bSent && unit.IsConfirmedRPC(conid))
            {
                Console.WriteLine("connection 0x{0:X} confirmed", conid);
                foreach (string text in rest)
                {
                    unit.SendText(conid, text);
                }
                bSent = true;
            }
            else if (bSent && unit.m_TextCount >= rest.Count && unit.m_bHealthChecked)
            {
                // After Destroy, the bank is updated twice before the flag is read; the exit code
                // is 0 only if ProcEvent has seen an event by then, while an event earlier in the
                // loop returns 1 above.
                socketManager.Destroy();
                bank.Update();
                bank.Update();
                return unit.m_bDisconnected ? 0 : 1;
            }
            Thread.Sleep(16);
        }
    }
}
