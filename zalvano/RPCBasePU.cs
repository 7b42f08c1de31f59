/*
 * Base process unit for RPC connections: it keeps a connection table (mID) keyed by interface,
 * destination and source address, and routes incoming RPC packets to virtual hooks that derived
 * classes override; the base hooks do nothing. Outgoing connections go through Connect, which
 * calls RPC_ConnectRequestBase with bReturn false. An incoming packet passes through
 * ProcProcessUnitMessage to RPCDispatch; for RPC_CONNECT it goes through Accept, which calls the
 * same hook with bReturn true. RPC_Update is meant to run every tick: it starts health checks when
 * IsHealthCheck reports false, reports timed-out destinations through OnDisconnectedRPC, and
 * disconnects everything when the gap between calls grows too large.
 */
using System.Collections.Generic;
using System;
using cRPC_ID = zalvano.RPCIDsPU.cRPC_ID;

namespace zalvano
{
    public class RPCBasePU : ProcessUnit
    {
        public enum DISCONNECT_STATE
        {
            DISCONNECT_STATE_SOCKET,
            DISCONNECT_STATE_RPC,
            DISCONNECT_STATE_RPC_TIMEOUT,
        }

        /// <summary>
        /// Connection table; all ID lookup, confirmation, health-check and send-ID state lives here
        /// and the methods below forward to it.
        /// </summary>
        protected cRPC_ID mID;
        /// <summary>
        /// Millisecond time of the previous RPC_Update call; while it is 0 (before the first call)
        /// the long-gap check is skipped.
        /// </summary>
        protected UInt64 mUpdateTime;

        public RPCBasePU()
        {
            mID = new cRPC_ID();
            mUpdateTime = 0;
        }
        /// <summary>
        /// Called by Connect with bReturn false and the caller's any_key, and by Accept with
        /// bReturn true and any_key 0.
        /// </summary>
        public virtual UInt32 RPC_ConnectRequestBase(UInt64 rpcid, UInt32 intf_id, UInt64 any_key, Boolean bReturn) { return 0; }
        /// <summary>
        /// Receives every dispatched RPC packet, with the PACKET_HEADER already read from the
        /// stream.
        /// </summary>
        public virtual UInt32 RPC_RecvBase(
            EndianStream es, UInt32 type, UInt32 intf, UInt16 sz, UInt64 conid)
        { return 0; }
        /// <summary>
        /// The base rejects every interface, so Accept hands out conID 0 unless a derived class
        /// overrides this.
        /// </summary>
        public virtual Boolean RPC_CheckInterface(UInt32 intf) { return false; }
        public virtual void RPC_QueryHealthCheck(UInt64 rpcId) {}
        public virtual void RPC_QueryDisconnect(UInt64 rpcId) {}

        /// <summary>
        /// Reuses the ID already known for this interface and address pair, and allocates one only
        /// when GetConnectID returns 0.
        /// </summary>
        public UInt64 Connect(
            UInt32 intf_id, UInt64 addr_dst, UInt64 addr_src, UInt64 any_key)
        {
            UInt64 conID = mID.GetConnectID(intf_id, addr_dst, addr_src);
            if (conID == 0)
            {
                conID = mID.NewConnectID(intf_id, addr_dst, addr_src);
            }
            RPC_ConnectRequestBase(conID, intf_id, any_key, false);
            return conID;
        }
        /// <summary>
        /// A rejected interface still reaches RPC_ConnectRequestBase, but with conID 0, and 0 is
        /// returned.
        /// </summary>
        public UInt64 Accept(UInt32 intf_id, UInt64 addr_dst, UInt64 addr_src)
        {
            Boolean result = RPC_CheckInterface(intf_id);
            UInt64 conID = 0;
            if (result)
            {
                conID = mID.GetConnectID(intf_id, addr_dst, addr_src);
                if (conID == 0)
                {
                    conID = mID.NewConnectID(intf_id, addr_dst, addr_src);
                }
            }
            RPC_ConnectRequestBase(conID, intf_id, 0, true);
            return conID;
        }
        public Boolean IsConfirmedRPC(ulong conID)
        {
            return mID.IsConfirmedConnect(conID);
        }

        public void DeleteConnectionByDestPUUID(UInt64 destID)
        {
            mID.DeleteConnectionByDestPUUID(destID);
        }

        /// <summary>
        /// Copies the stream's bytes into a PU_TOGLOBAL message of packet type RPC_MESSAGE,
        /// addressed from srcID to destID.
        /// </summary>
        public void RPCSendPUBase(EndianStream rStream, UInt64 destID, UInt64 srcID)
        {
            MessageMeta sendMeta = new MessageMeta(
                (uint)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
                (uint)PACKET_TYPE_LIB.PKTTYPE_PNW_RPC_MESSAGE,
                destID, srcID);

            sendMeta.SetData(rStream.size(), rStream.getBuffer());
            SendMessageToPu(sendMeta);
        }

        /// <summary>
        /// Only RPC message packets are handled here; every other packet id falls back to the base
        /// ProcessUnit handling.
        /// </summary>
        public override ProcessUnit.MSGPROC_RET_CODE
            ProcProcessUnitMessage(MessageMeta i_pMeta)
        {
            MSGPROC_RET_CODE ret = MSGPROC_RET_CODE.MSGPROC_OK;
            switch ((PACKET_TYPE_LIB)i_pMeta.id)
            {
                case PACKET_TYPE_LIB.PKTTYPE_PNW_RPC_MESSAGE:
                    {
                        // The payload is little-endian and starts with a PACKET_HEADER. The
                        // interface ID is the low 32 bits of header.dadr, so 0x0000000500000003
                        // gives interface 3.
                        EndianStream es = new EndianStream(
                            i_pMeta.data(), i_pMeta.size(), EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                        PACKET_HEADER header = new PACKET_HEADER();
                        header.get(es);
                        RPCDispatch(
                            es, header.type, (uint)(header.dadr & 0xFFFFFFFF), header.size, i_pMeta.dadr, i_pMeta.sadr);
                        break;
                    }
                default:
                    ret = base.ProcProcessUnitMessage(i_pMeta);
                    break;
            }
            return ret;
        }


        /// <summary>
        /// Resolves the connection ID for an incoming packet, confirms new connections, then passes
        /// the packet to RPC_RecvBase; it always returns 0.
        /// </summary>
        public int RPCDispatch(
            EndianStream es, uint type, uint intf, UInt16 sz, ulong dadr, ulong sadr)
        {

            ulong conid = 0;
            // A source carrying the temporary-address bit serves directly as the connection ID,
            // without a table lookup or confirmation.
            if ((sadr & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
            {
                conid = sadr;
            }
            else
            {
                // The sender's address goes in the destination slot, matching how Connect stored
                // the pair on the peer side.
                conid = mID.GetConnectID(intf, sadr, dadr);
                if (type == (uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT)
                {
                    // Accept's result replaces the lookup and can be 0 if the interface is
                    // rejected; that value is still passed to ConfirmedConnect.
                    conid = Accept(intf, sadr, dadr);
                }
                if (type == (uint)RPC_PACKET_TYPE_VALUE.RPC_CONNECT ||
                    type == (uint)RPC_PACKET_TYPE_VALUE.RPC_RETURN_CONNECT)
                {
                    mID.ConfirmedConnect(conid);
                }
            }
            RPC_RecvBase(es, type, intf, sz, conid);
            return 0;
        }

        public uint GetInterfaceID(UInt64 conID) 
        {
            return mID.GetInterfaceID(conID);
        }

        public void GetRpcConnectedInfoList(ref List<RPCIDsPU.cRPC_ID.RpcConnectedInfo> list)
        {
            mID.GetRpcConnectedInfoList(ref list);
        }

        public Boolean IsHealthCheck(UInt64 checkTime)
        {
            return mID.IsHealthCheck(checkTime);
        }

        /// <summary>
        /// mID fills both lists; each health-check entry is then queried through
        /// RPC_QueryHealthCheck. The disconnected list is left for the caller to act on.
        /// </summary>
        public void StartHealthCheck(
            UInt64 waitTime,
            ref List<RPCIDsPU.cRPC_ID.HealthCheckInfo> healthCheckInfoList,
            ref List<UInt64> disconnectedPUUIDList)
        {
            mID.StartHealthCheck(waitTime, ref healthCheckInfoList, ref disconnectedPUUIDList);

            foreach (var info in healthCheckInfoList)
            {
                RPC_QueryHealthCheck(info.rpc_id);
            }
        }

        /// <summary>
        /// Convenience overload for callers that need only the disconnected destinations; the
        /// health-check details are thrown away.
        /// </summary>
        public void StartHealthCheck(
            UInt64 waitTime,
            ref List<UInt64> disconnectedPUUIDList)
        {
            List<RPCIDsPU.cRPC_ID.HealthCheckInfo> healthCheckInfoList = new List<RPCIDsPU.cRPC_ID.HealthCheckInfo>();
            this.StartHealthCheck(waitTime, ref healthCheckInfoList, ref disconnectedPUUIDList);
        }

        public void EndHealthCheck(UInt64 rpcId)
        {
            mID.EndHealthCheck(rpcId);
        }

        /// <summary>
        /// The derived class is asked to send the disconnect first. OnDisconnectedRPC then runs
        /// with the RPC state, so by default every connection to that destination is deleted.
        /// </summary>
        public void Disconnect(UInt64 rpcId)
        {
            RPC_QueryDisconnect(rpcId);

            OnDisconnectedRPC((mID.GetDestPUUID(rpcId)), DISCONNECT_STATE.DISCONNECT_STATE_RPC);
        }

        public void DisconnectAll()
        {
            var rpcConnectedInfoList = new List<cRPC_ID.RpcConnectedInfo>();

            this.GetRpcConnectedInfoList(ref rpcConnectedInfoList);

            foreach (var info in rpcConnectedInfoList)
            {
                Disconnect(info.rpc_id);
            }
        }

        public void RPC_Update()
        {
            // Utility's microsecond value divided by 1000 gives milliseconds, the same unit as the
            // health-check interval.
            UInt64 nowConvMS = Utility.GetMicroSecond() / 1000;
            UInt64 updateTime = mID.GetHealthCheckUpdateTime();
            // An interval of 0 turns health checks off completely, but mUpdateTime is still
            // refreshed below.
            if ((0 != updateTime) && (!IsHealthCheck(nowConvMS)))
            {
                List<UInt64> disconnectedPUUIDList = new List<UInt64>();

                // The next check is due one interval from now.
                StartHealthCheck(nowConvMS + updateTime, ref disconnectedPUUIDList);

                int cnt = disconnectedPUUIDList.Count;
                for (int loop = 0; loop < cnt; ++loop)
                {
                    OnDisconnectedRPC(disconnectedPUUIDList[loop], DISCONNECT_STATE.DISCONNECT_STATE_RPC_TIMEOUT);
                }

                if (0 < mUpdateTime)
                {
                    // This is the time since the previous call minus the interval: previous 10000,
                    // now 12500, interval 1000 gives 1500, which triggers DisconnectAll. If the
                    // gap is shorter than the interval, the unsigned subtraction wraps and the
                    // cast yields a negative value. The test runs only on ticks that start a
                    // check.
                    Int64 diffTime = (Int64)(nowConvMS - mUpdateTime - updateTime);
                    if (1000 <= diffTime)
                    {
                        Logger.MLNLOG_WARNING("HealthCheck DisconnectAll diffTime=" + diffTime);

                        DisconnectAll();
                    }
                }
            }
            mUpdateTime = nowConvMS;
        }
        /// <summary>
        /// A socket-level disconnect keeps the table entries; the RPC and timeout states delete
        /// every connection to that destination.
        /// </summary>
        protected virtual void OnDisconnectedRPC(UInt64 id, DISCONNECT_STATE state)
        {
            if (DISCONNECT_STATE.DISCONNECT_STATE_SOCKET != state)
            {
                this.DeleteConnectionByDestPUUID(id);
            }
        }
        /// <summary>
        /// The send-ID methods only forward to mID, which holds that state.
        /// </summary>
        public void ResolveSendID(ulong conid)
        {
            mID.ResolveSendID(conid);
        }
        public void GetSendID(ref ulong dstID, ref ulong srcID, ref ulong conid)
        {
            mID.GetSendID(ref dstID, ref srcID, ref conid);
        }
        public void ClearSendID()
        {
            mID.ClearSendID();
        }

        /// <summary>
        /// Sets the interval in milliseconds that RPC_Update reads; 0 turns health checks off.
        /// </summary>
        public void SetHealthCheckUpdateTime(ulong updateTime)
        {
            mID.SetHealthCheckUpdateTime(updateTime);
        }
    }
}
