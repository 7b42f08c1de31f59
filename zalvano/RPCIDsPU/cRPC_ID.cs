/*
 * Keeps the table of RPC connection IDs and the health-check rounds run over them. NewConnectID
 * appends an entry that packs an interface ID in the upper 32 bits and a running counter in the
 * lower 32; lookups scan that list linearly, and ConfirmedConnect marks an entry and registers it
 * for health checking. Confirmed connections are grouped into blocks of up to
 * HEALTH_CHECK_BLOCK_UNIT_NUM entries. IsHealthCheck picks the next block in turn and
 * StartHealthCheck probes it, treating a connection not answered since the previous round as gone
 * and deleting every connection to its destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace zalvano.RPCIDsPU
{
    /// <summary>
    /// コネクションID管理クラス
    /// 
    /// 全てでPUのIDをID型として扱う。
    /// </summary>
    public class cRPC_ID
    {
		/// <summary>
		/// One connection entry; because it is a struct, List elements read out are copies, so
		/// changes must be written back by index as ConfirmedConnect does.
		/// </summary>
		public struct Connect_Bank
		{
			public ulong mConnect; //!<コネクション（IF:32bit、接続情報:32bit）
			public ulong mPUUID_Dest; //!<送信先PUのID（上位32bitを使用）
			public ulong mPUUID_Src; //!<送信元PUのID（上位32bitを使用）
			public uint mFlag; //!<フラグ（送信要求解決中など）
		};
		
		/// <summary>
		/// A group of health-check entries keyed by RPC ID; updateTime holds the waitTime from the
		/// block's last StartHealthCheck and is 0 for a new or reused block.
		/// </summary>
		public class HealthCheckBlockInfo
		{
			public ushort blockId;
			public ulong updateTime;
			public Dictionary<ulong, HealthCheckConnectionInfo> connectionInfoMap;

			public HealthCheckBlockInfo()
			{
				connectionInfoMap = new Dictionary<ulong, HealthCheckConnectionInfo>();
			}
		}
		
		/// <summary>
		/// Maximum entries per block; AddHealthCheck reuses or creates another block once every
		/// active block holds this many.
		/// </summary>
		public int HEALTH_CHECK_BLOCK_UNIT_NUM = 100;

		public class HealthCheckConnectionInfo
		{
			public ulong rpcId;
			public ulong srcPuUid;
			public ulong dstPuUid;
			/// <summary>
			/// Set when a probe is issued and cleared by EndHealthCheck; if still set at the
			/// block's next round, the destination is treated as disconnected.
			/// </summary>
			public bool isHealthChecked;
			public ushort blockId;
		}

		public class HealthCheckInfo
		{
			public ulong rpc_id;
			public uint interface_id;
		}

		public struct RpcConnectedInfo
		{
			public ulong rpc_id;
		}

        public cRPC_ID()
        {
            mResolveDestPUUID = ProcessUnitManager.INVALID_PUUID;
            mResolveSrcPUUID = ProcessUnitManager.INVALID_PUUID;
            mConnectID = 0; //!<解決中コネクション
            mAssignID = 0; //!<割り当てコネクションID

            m_IDarray = new List<Connect_Bank>();
			mHealthCheckBlockInfoMap = new Dictionary<ushort, HealthCheckBlockInfo>();
			mEmptyHealthCheckBlockInfoMap = new Dictionary<ushort, HealthCheckBlockInfo>();
			mNextBlockId = 0;
			mRoundRobinBlockId = 0;
        }

		public void SetHealthCheckUpdateTime(ulong updateTime)
		{
			m_HealthCheckUpdateTime = updateTime;
		}

		public ulong GetHealthCheckUpdateTime()
		{
			return m_HealthCheckUpdateTime;
		}
		
		protected ulong m_HealthCheckUpdateTime;
		
        private List<Connect_Bank> m_IDarray;
		
		private ulong mResolveDestPUUID;
		private ulong mResolveSrcPUUID;
		private ulong mConnectID;
		private uint mAssignID;

		/// <summary>
		/// Holds only blocks with entries; RemoveHealthCheck moves a block that becomes empty into
		/// mEmptyHealthCheckBlockInfoMap, and AddHealthCheck takes blocks back from there before
		/// creating a new block ID.
		/// </summary>
		private Dictionary<ushort, HealthCheckBlockInfo> mHealthCheckBlockInfoMap;
		private Dictionary<ushort, HealthCheckBlockInfo> mEmptyHealthCheckBlockInfoMap;
		private ushort mNextBlockId;
		private ushort mRoundRobinBlockId;

        /// <summary>
        /// RPC_IDを発行する
        /// </summary>
        /// <param name="intf_id">ソケットに関連付けられた通信インターフェイスID</param>
        /// <param name="destID">送信先PUID</param>
        /// <param name="srcID">送信元PUID</param>
        /// <returns>戻り値
        /// >  0:コネクション識別子
        /// == 0:失敗（dest_idがINVALID_PUUIDなど）
        /// </returns>
        public ulong GetConnectID(uint intf_id, ulong destID, ulong srcID)
        {
            foreach (var e in m_IDarray)
            {
                // An intf_id of 0 matches any interface; otherwise the upper 32 bits of the
                // connection ID must equal it. The first entry for the destination and source pair
                // is returned, or 0 if none matches.
                if (intf_id == 0 || (((e.mConnect >> 32) & 0xFFFFFFFF) == intf_id))
                {
                    if (e.mPUUID_Dest == destID && e.mPUUID_Src == srcID)
                    {
                        return e.mConnect;
                    }
                }
            }

            return 0;
        }

        //! コネクションIDよりIDを得る。
        /*!
         @param[in] conID  コネクションID
         @return 送信先PUID
         */
        public ulong GetDestPUUID(ulong conID)
        {
            // An ID with any bit of ProcessUnitManager.PUUIDMASK_TEMPADDR set is returned
            // unchanged without a table lookup.
            if ((conID & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
            {
                return conID;
            }

            foreach (var e in m_IDarray)
            {
                if (e.mConnect == conID)
                {
                    return e.mPUUID_Dest;
                }
            }
            return ProcessUnitManager.INVALID_PUUID;
        }

        //! コネクションIDよりIDを得る。
        /*!
         @param[in] conID  コネクションID
         @return 送信元PUID
         */
        public ulong GetSrcPUUID(ulong conID)
        {
            if ((conID & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
            {
                return conID;
            }

            foreach (var e in m_IDarray)
            {
                if (e.mConnect == conID)
                {
                    return e.mPUUID_Src;
                }
            }
            return ProcessUnitManager.INVALID_PUUID;
        }

        /// <summary>
        /// RPC_connect_idのIDを返す。
        /// </summary>
        /// <returns></returns>
        public uint GetInterfaceID(ulong conID)
        {
            // The interface ID is the upper 32 bits, as packed by NewConnectID.
            return (uint)(conID >> 32);
        }

        /// <summary>
        /// 新しいRPC_IDを発行する
        /// 送受信PUUIDIDから、接続情報を生成する。
        /// </summary>
        /// <param name="intf_id">ソケットに関連付けられた通信インターフェイスID</param>
        /// <param name="destID">送信先PUID</param>
        /// <param name="srcID">送信元PUID</param>
        /// <returns>戻り値
        ///	 = コネクションID
        ///	 = INVALID(0)	引数不正	</returns>
        public ulong NewConnectID(uint intf_id, ulong destID, ulong srcID)
        {
            uint assignID;
            assignID = mAssignID++;

            var confirmCID = new Connect_Bank();
            confirmCID.mPUUID_Dest = destID;
            confirmCID.mPUUID_Src = srcID;
            // Packs the interface into the upper half: intf_id 3 and assignID 5 give
            // 0x0000000300000005. No lookup is made first, so the same pair can get several
            // entries.
            confirmCID.mConnect = ((ulong)intf_id << 32) | assignID;
            confirmCID.mFlag = 0;
            m_IDarray.Add(confirmCID);
            return confirmCID.mConnect;
        }

        /// <summary>
        /// 送信要求を確定する。
        /// </summary>
        /// <param name="conID">コネクション識別子</param>
        public void ConfirmedConnect(ulong conID)
        {
            for (int i = 0; i < m_IDarray.Count; i++)
            {
                if (m_IDarray[i].mConnect == conID)
                {
                    // The entry is copied, flagged and stored back, because a struct read from a
                    // List is a copy.
                    var confirmCID = m_IDarray[i];

                    // Bit 0x0001 marks the connection as confirmed; IsConfirmedConnect and
                    // GetRpcConnectedInfoList test the same bit.
                    confirmCID.mFlag |= 0x0001;

                    m_IDarray[i] = confirmCID;

                    var healthCheckConnectionInfo = new HealthCheckConnectionInfo();
                    healthCheckConnectionInfo.rpcId = m_IDarray[i].mConnect;
                    healthCheckConnectionInfo.srcPuUid = m_IDarray[i].mPUUID_Src;
                    healthCheckConnectionInfo.dstPuUid = m_IDarray[i].mPUUID_Dest;
                    // AddHealthCheck ignores an RPC ID already registered, so confirming twice
                    // adds no second health-check entry.
                    AddHealthCheck(ref healthCheckConnectionInfo);
                    break;
                }
            }
        }

        /// <summary>
        /// コネクション確定済みかを返す。
        /// </summary>
        /// <param name="conID">コネクション識別子</param>
        /// <returns>確定済みtrue</returns>
        public bool IsConfirmedConnect(ulong conID)
        {
            foreach (var e in m_IDarray)
            {
                if (e.mConnect == conID)
                {
                    if ((e.mFlag & 0x0001) != 0)
                    {
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// 指定したID宛のコネクションを消去する。
        /// </summary>
        /// <param name="destID"></param>
		public void DeleteConnectionByDestPUUID(ulong destID)
		{
			// Walks backwards so removing an element does not shift entries not yet visited.
			for (int i = m_IDarray.Count - 1; i >= 0 ; i--)
			{
				if (m_IDarray[i].mPUUID_Dest == destID)
				{
					RemoveHealthCheck(m_IDarray[i].mConnect);
					// Remove deletes the first element equal to this struct value field by field.
					m_IDarray.Remove(m_IDarray[i]);
				}
			}
		}

		public void ResolveSendID(ulong conid)
		{
			// Stores the resolved pair and the ID for GetSendID to hand back; ClearSendID resets
			// them to INVALID_PUUID and 0.
			mResolveDestPUUID = GetDestPUUID(conid);
			mResolveSrcPUUID = GetSrcPUUID(conid);
			mConnectID = conid;
		}

		public void GetSendID(ref ulong dstID, ref ulong srcID, ref ulong conid)
		{
			dstID = mResolveDestPUUID;
			srcID = mResolveSrcPUUID;
			conid = mConnectID;
		}

		public void ClearSendID()
		{
			mResolveDestPUUID = ProcessUnitManager.INVALID_PUUID;
			mResolveSrcPUUID = ProcessUnitManager.INVALID_PUUID;
			mConnectID = 0;
		}

		//! RpcIDのままで使われているRpcID情報を返す.
		public void GetRpcConnectedInfoList(ref List<RpcConnectedInfo> list)
		{
			int size = m_IDarray.Count;
			for (int i = 0; i < size; i++)
			{
				var bank = m_IDarray[i];
				// Only confirmed entries are appended, and the caller's list is added to, not
				// cleared.
				if ((1 == (1 & bank.mFlag)))
				{
					RpcConnectedInfo info;
					info.rpc_id = bank.mConnect;
					list.Add(info);
				}

			}
		}

		public bool IsHealthCheck(ulong checkTime)
		{
			int healthCheckBlockNum = mHealthCheckBlockInfoMap.Count;
			// With no blocks, true is returned and the round-robin position stays as it was.
			if (0 == healthCheckBlockNum)
			{
				return true;
			}

			var enumerator = mHealthCheckBlockInfoMap.GetEnumerator();

			// Defaults to the first block, kept when the saved ID is missing, was the last block,
			// or is the only block.
			var healthCheckBlockInfo = mHealthCheckBlockInfoMap.First().Value;

			if (mHealthCheckBlockInfoMap.ContainsKey(mRoundRobinBlockId))
			{
				// 前回のブロックの次へ進める(最後のブロックの次は先頭)
				while (enumerator.MoveNext() && enumerator.Current.Key != mRoundRobinBlockId) { }
				// Follows the dictionary's enumeration order: with blocks A, B, C and saved ID B
				// the enumerator stops on B and moves to C; with saved ID C, MoveNext fails and A
				// is kept.
				if (1 < healthCheckBlockNum && enumerator.MoveNext())
				{
					healthCheckBlockInfo = enumerator.Current.Value;
				}
			}

			// The chosen block becomes current for StartHealthCheck; every call advances the
			// rotation whatever it returns.
			mRoundRobinBlockId = healthCheckBlockInfo.blockId;

			// True while checkTime is before the block's updateTime; a new or reused block has
			// updateTime 0, so the result for it is false.
			return (checkTime < healthCheckBlockInfo.updateTime);
		}

		public void StartHealthCheck(ulong waitTime, ref List<HealthCheckInfo> healthCheckInfoList, ref List<ulong> disconnectedPUUIDList)
		{
			if (!mHealthCheckBlockInfoMap.ContainsKey(mRoundRobinBlockId))
			{
				return;
			}

			var healthCheckBlockInfo = mHealthCheckBlockInfoMap[mRoundRobinBlockId];
			
			// updateTime becomes waitTime, so IsHealthCheck reports true for this block until
			// checkTime reaches it.
			healthCheckBlockInfo.updateTime = waitTime;
			
			foreach (var connectionInfoKvp in healthCheckBlockInfo.connectionInfoMap)
			{
				var connectionInfo = connectionInfoKvp.Value;
			
				var healthCheckInfo = new HealthCheckInfo();
				healthCheckInfo.rpc_id = connectionInfo.rpcId;
				healthCheckInfo.interface_id = GetInterfaceID(connectionInfo.rpcId);
			
				// A flag still set from the last round means no EndHealthCheck came for that
				// probe, so its destination is listed as disconnected instead of being probed
				// again.
				if (connectionInfo.isHealthChecked)
				{
					disconnectedPUUIDList.Add(connectionInfo.dstPuUid);
				}
				else
				{
					connectionInfo.isHealthChecked = true;
					healthCheckInfoList.Add(healthCheckInfo);
				}
			}
			
			// Deletion waits until the loop ends because it removes entries from the block being
			// enumerated; every PUUID in the list is deleted, including any the caller added
			// beforehand.
			foreach (var disconnectedPUUID in disconnectedPUUIDList)
			{
				DeleteConnectionByDestPUUID(disconnectedPUUID);
			}
		}

		public void EndHealthCheck(ulong rpcId)
		{
			var healthCheckConnectionInfo = new HealthCheckConnectionInfo();

			// The lookup yields the stored object itself, so clearing the flag updates the
			// registered entry; unknown IDs are ignored.
			if (!GetHealthCheckConnectionInfo(rpcId, ref healthCheckConnectionInfo))
			{
				return;
			}
			
			healthCheckConnectionInfo.isHealthChecked = false;
		}

		public static uint SetStringToStream(string inputstr, EndianStream rStream, uint strLength)
		{
			uint copySize = 0;
			// strLength is written as the prefix and used as the byte count, so it must be the
			// UTF-8 byte length of inputstr for GetStringFromStream to read back the same string.
			rStream.put(strLength); 
			copySize = strLength;
			rStream.write(UnicodeEncoding.UTF8.GetBytes(inputstr), strLength);
		
			// The result counts 4 bytes for the length prefix, e.g. 4 + 5 = 9 for a five-byte
			// string.
			return (4 + copySize);
		}
		
		public static uint GetStringFromStream(out string inputstr, EndianStream rStream, out uint strLength)
		{
			uint uiStrLen;
			// Reads the length prefix, then exactly that many bytes, and decodes them as UTF-8;
			// the return value counts the prefix as 4 bytes.
			rStream.get(out uiStrLen);
			
			byte[] byteArray = new byte[uiStrLen];
			
			uint copysize = uiStrLen;
			rStream.read(byteArray, uiStrLen);
			
			inputstr = UnicodeEncoding.UTF8.GetString(byteArray);
		
			strLength = uiStrLen;
		
			return (4 + copysize);
		}
		
		public void AddHealthCheck(ref HealthCheckConnectionInfo connectionInfo)  
		{
			HealthCheckConnectionInfo tmpConnectionInfo = new HealthCheckConnectionInfo();
		
			// An RPC ID already present in any block is left as is.
			if (GetHealthCheckConnectionInfo(connectionInfo.rpcId, ref tmpConnectionInfo))
			{
				return;
			}

			connectionInfo.isHealthChecked = false;
			connectionInfo.blockId = 0;

			bool existsEmptyBlock = false;
			var emptyBlockInfo = new HealthCheckBlockInfo();

			// Uses the first block, in enumeration order, with fewer than
			// HEALTH_CHECK_BLOCK_UNIT_NUM entries.
			foreach (var healthCheckBlockInfoKvp in mHealthCheckBlockInfoMap)
			{
				var healthCheckBlockInfo = healthCheckBlockInfoKvp.Value;
				if (HEALTH_CHECK_BLOCK_UNIT_NUM > healthCheckBlockInfo.connectionInfoMap.Count)
				{
					existsEmptyBlock = true;
					emptyBlockInfo = healthCheckBlockInfo;
					break;
				}
			}
		
			if (existsEmptyBlock)
			{
				connectionInfo.blockId = emptyBlockInfo.blockId;
				emptyBlockInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
				return;
			}
		
			// With no emptied block to reuse, a new ID comes from mNextBlockId, e.g. block 2 after
			// blocks 0 and 1 were created.
			if (0 == mEmptyHealthCheckBlockInfoMap.Count)
			{
				var newBlockInfo = new HealthCheckBlockInfo();
				newBlockInfo.blockId = connectionInfo.blockId = mNextBlockId++;
				newBlockInfo.updateTime = 0;
				newBlockInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
				mHealthCheckBlockInfoMap.Add(newBlockInfo.blockId, newBlockInfo);
		
				return;
			}
		
			// Otherwise an emptied block is reused under its old ID, reset to updateTime 0 and
			// moved back into the active map.
			var shiftBlockInfo = mEmptyHealthCheckBlockInfoMap.First().Value;
			connectionInfo.blockId = shiftBlockInfo.blockId;
			shiftBlockInfo.updateTime = 0;
			shiftBlockInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
			mHealthCheckBlockInfoMap.Add(shiftBlockInfo.blockId, shiftBlockInfo);
			mEmptyHealthCheckBlockInfoMap.Remove(shiftBlockInfo.blockId);

		}
		
		public void RemoveHealthCheck(ulong rpcId)
		{
			foreach (var healthCheckBlockInfoKvp in mHealthCheckBlockInfoMap)
			{
				var healthCheckBlockInfo = healthCheckBlockInfoKvp.Value;
				if (healthCheckBlockInfo.connectionInfoMap.ContainsKey(rpcId))
				{
					healthCheckBlockInfo.connectionInfoMap.Remove(rpcId);
					if (0 == healthCheckBlockInfo.connectionInfoMap.Count)
					{
						mEmptyHealthCheckBlockInfoMap.Add(healthCheckBlockInfo.blockId, healthCheckBlockInfo);
						mHealthCheckBlockInfoMap.Remove(healthCheckBlockInfoKvp.Key);
					}
					// The loop stops right after the dictionaries change, since continuing to
					// enumerate a modified Dictionary throws.
					break;
				}
			}
		}
		
		public bool GetHealthCheckConnectionInfo(ulong rpcId, ref HealthCheckConnectionInfo connectionInfo)
		{
			foreach (var healthCheckBlockInfoKvp in mHealthCheckBlockInfoMap)
			{
				var healthCheckBlockInfo = healthCheckBlockInfoKvp.Value;
				if (healthCheckBlockInfo.connectionInfoMap.ContainsKey(rpcId))
				{
					// Returns the stored object, not a copy, since entries are class instances.
					connectionInfo = healthCheckBlockInfo.connectionInfoMap[rpcId];
					return true;
				}
			}
		
			return false;
		}
    }
}
