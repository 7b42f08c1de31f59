/*
 * Owns the sockets of one network loop: it assigns increasing IDs, keeps registered sockets in a
 * hashtable and drives them from Update. The state runs INVALID, then READY after Initialize,
 * RUNNING after the first Update, FINISHED on failure or SetFinish, and back to INVALID after
 * Destroy. Each Update polls every registered socket and applies the write-polling requests queued
 * by SetOutPolling. CheckAll then deregisters and closes the sockets queued by DestroySocket.
 * Three integer mutex handles are passed to Utility's lock helpers around those maps.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections;

namespace zalvano
{
    public class SocketManager
    {
        public enum SOCKETMANAGER_RET_CODE
        {
            ERROR = -1,
            OK = (0),
        }

        private enum SM_STATE
        {
            SM_STATE_INVALID,
            SM_STATE_READY,
            SM_STATE_RUNNING,
            SM_STATE_FINISHED,
        }

        public SocketManager()
        {
            m_State = SM_STATE.SM_STATE_INVALID;
            m_bTerminate = false;
            // IDs start at 1 because AppendSocket uses 0 to mean failure, and SetOutPolling
            // rejects ID 0.
            m_uiNextSocketId = 1;

            m_mapSocketList = new Hashtable();
            m_mapOutPollingRequestSocketList = new Hashtable();
            m_mapDestroyedSocket = new Hashtable();

            m_SocketListMutex = 0;
            m_SetOutPollingRequestSocketListMutex = 0;
            m_DestroyedSocketListMutex = 0;
        }

        //! -1:過去にInitが走っていたら
        public SOCKETMANAGER_RET_CODE Initialize()
        {
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.OK;
            // Any state other than INVALID is refused, so re-initializing requires Destroy first.
            if (SM_STATE.SM_STATE_INVALID != m_State)
            {
                return SOCKETMANAGER_RET_CODE.ERROR;
            }

            // The counter is reset and all maps are cleared, so an Initialize after Destroy starts
            // from ID 1 with nothing queued.
            m_uiNextSocketId = 1;
            m_mapSocketList.Clear();
            m_mapDestroyedSocket.Clear();
            m_mapOutPollingRequestSocketList.Clear();

            m_State = SM_STATE.SM_STATE_READY;

            return ret;
        }

        public void Destroy()
        {
            // A running or ready manager is first marked FINISHED; one that was never initialized
            // returns at the next check without touching anything.
            if ((SM_STATE.SM_STATE_INVALID != m_State)
                && (SM_STATE.SM_STATE_FINISHED != m_State))
            {
                SetFinish();
            }

            if (SM_STATE.SM_STATE_INVALID == m_State)
            {
                return;
            }
            Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);
            this.m_mapOutPollingRequestSocketList.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);

            Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);
            this.m_mapDestroyedSocket.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);

            Utility.THREAD_SAFE_LOCK(m_SocketListMutex);
            // The sockets are copied into a list first because DeleteSocket removes entries from
            // m_mapSocketList, and changing a Hashtable while enumerating it throws
            // InvalidOperationException.
            List<BaseSocket> closeList = new List<BaseSocket>();
            foreach (DictionaryEntry map in this.m_mapSocketList)
            {
                BaseSocket pSocket = ((BaseSocket)map.Value);
                closeList.Add(pSocket);
            }
            for (int loop = closeList.Count - 1; 0 <= loop; loop--)
            {
                DeleteSocket(closeList[loop]);
            }
            this.m_mapSocketList.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);
            // Returning to INVALID is what allows Initialize to succeed again.
            m_State = SM_STATE.SM_STATE_INVALID;
            this.m_bTerminate = false;
        }

        public void SetFinish()
        {
            // In FINISHED, Update returns OK without polling, so the sockets stay idle until
            // Destroy.
            m_State = SM_STATE.SM_STATE_FINISHED;
        }

        public Boolean IsTerminate()
        {
            return this.m_bTerminate;
        }

        // ソケットを削除する
        /*
		    * 機能概要	：正常にソケットを削除する.
		    * 返却値	：なし
		    * 引数1		：ソケットのインスタンス
        */
        public void DestroySocket(BaseSocket i_pSocket)
        {
            // The socket's Destroy runs at once, but deregistration and closing wait for the next
            // CheckAll. Queuing the same ID twice makes Hashtable.Add throw; the exception is
            // caught and only logged.
            if (i_pSocket != null)
            {
                Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);
                i_pSocket.Destroy();
                try
                {
                    this.m_mapDestroyedSocket.Add(i_pSocket.GetId(), i_pSocket);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                }
                Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);
            }
        }
        /*
		    * 機能概要	：ソケットを削除.
		    * 返却値	：なし
		    * 引数1		：ソケットのインスタンス
        */
        public void DeleteSocket(BaseSocket i_pSocket)
        {
            // Order matters: Deregister clears the socket's events and removes it from the map,
            // then the socket is closed and notified. An unregistered socket is still closed.
            if (i_pSocket != null)
            {
                this.Deregister(i_pSocket);
                i_pSocket.Close();
                i_pSocket.OnClosed();
            }
        }

        // ソケットを生成する
        /*
		    * 機能概要	：ソケットを生成し、リスト登録まで行う.
		    * 返却値	：登録したソケットのインスタンス
		    * 引数1		：受信バッファサイズ
		    * 引数2		：送信バッファサイズ
        */
        public ConnectedSocket CreateConnectedSocket(uint i_uiRecvBufSize, uint i_uiSendBufSize)
        {
            // Returns null when registration fails, after closing the new socket.
            ConnectedSocket pSocket = new ConnectedSocket(i_uiRecvBufSize, i_uiSendBufSize);

            if (SOCKETMANAGER_RET_CODE.ERROR == Register(pSocket))
            {
                pSocket.Close();
                pSocket = null;
            }
            return pSocket;
        }


        // ソケットを登録する
        /*
		    * 機能概要	：ソケットをリストに登録する.
		    * 返却値	：登録結果
		    * 引数1		：登録するソケットのインスタンス
        */
        private SOCKETMANAGER_RET_CODE Register(ConnectedSocket i_pSocket)
        {
            // The ID is given to the socket only after AppendSocket succeeds, and the manager is
            // passed along with it.
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.ERROR;

            Utility.THREAD_SAFE_LOCK(m_SocketListMutex);
            uint iNewId = AppendSocket(i_pSocket);
            if (iNewId > 0)
            {
                i_pSocket.SetId(iNewId, this);
                ret = SOCKETMANAGER_RET_CODE.OK;
            }
            Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);

            return ret;
        }

        // ソケットの登録を解除する
        /*
		    * 機能概要	：登録しているソケットのリストから引数のソケットを削除する.
		    * 返却値	：登録解除の結果
		    * 引数1		：削除対象のソケットインスタンス
        */
        public SOCKETMANAGER_RET_CODE Deregister(BaseSocket i_pSocket)
        {
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.ERROR;

            Utility.THREAD_SAFE_LOCK(m_SocketListMutex);
            // Only a socket currently in the map is handled; an unknown or null socket returns
            // ERROR.
            if ((i_pSocket != null) && (m_mapSocketList.ContainsKey(i_pSocket.GetId())))
            {
                // イベントを切断
                i_pSocket.SetEvent(0);

                // 登録の解除
                EraseSocket(i_pSocket.GetId());

                ret = SOCKETMANAGER_RET_CODE.OK;
            }
            Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);

            return ret;
        }

        /*
		    * 機能概要	：引数のソケットをハッシュマップに登録する.
		    * 返却値	：次のソケットID
		    * 引数1		：登録するソケットのインスタンス
        */
        private uint AppendSocket(BaseSocket i_pSocket)
        {
            // The current counter value becomes the key and advances only when Add succeeds. With
            // the counter at 7, the socket gets ID 7 and the counter becomes 8. A clash makes
            // Hashtable.Add throw, and 0 is returned.
            uint uiNextId = m_uiNextSocketId;
            try
            {
                this.m_mapSocketList.Add(uiNextId, i_pSocket);
                m_uiNextSocketId++;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                uiNextId = 0;
            }
            return uiNextId;
        }
        /*
		    * 機能概要	：引数のIDが一致するソケットを削除.
		    * 返却値	：なし
		    * 引数1		：削除するソケットのインスタンス
        */
        private void EraseSocket(uint i_uiId)
        {
            // An ID that is not present is ignored.
            if (m_mapSocketList.ContainsKey(i_uiId))
            {
                m_mapSocketList.Remove(i_uiId);
            }
        }

        /// <summary>
        /// Queues a write-polling request, which the next Poll applies. A null or unregistered
        /// socket (ID 0) is rejected. A second request for the same socket in one cycle makes Add
        /// throw and returns ERROR, although the first request is still pending.
        /// </summary>
        internal SOCKETMANAGER_RET_CODE SetOutPolling(ConnectedSocket refSocket)
        {
            SOCKETMANAGER_RET_CODE res = SOCKETMANAGER_RET_CODE.ERROR;
            if ((refSocket == null) ||
                (refSocket.GetId() == 0))
            {
                return res;
            }

            Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);
            res = SOCKETMANAGER_RET_CODE.OK;
            try
            {
                this.m_mapOutPollingRequestSocketList.Add(refSocket.GetId(), refSocket);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                res = SOCKETMANAGER_RET_CODE.ERROR;
            }
            Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);
            return res;
        }

        // 管理しているソケットを更新する
        public SOCKETMANAGER_RET_CODE Update()
        {
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.ERROR;

            // Outside READY and RUNNING, Update does nothing and reports OK.
            if (m_State != SM_STATE.SM_STATE_RUNNING
                && m_State != SM_STATE.SM_STATE_READY)
            {
                return SOCKETMANAGER_RET_CODE.OK;
            }
            m_State = SM_STATE.SM_STATE_RUNNING;
            // The checks short-circuit, so CheckAll runs only when Poll did not fail. Any failure
            // marks the manager FINISHED below, and later Updates then do nothing.
            if (!IsTerminate()
                && (Poll(0) != SOCKETMANAGER_RET_CODE.ERROR)
                && (CheckAll() != SOCKETMANAGER_RET_CODE.ERROR))
            {
                ret = SOCKETMANAGER_RET_CODE.OK;
            }

            if (ret != SOCKETMANAGER_RET_CODE.OK)
            {
                SetFinish();
            }
            return ret;
        }

        // 全ソケットのチェック
        public SOCKETMANAGER_RET_CODE CheckAll()
        {
            // Deletes every socket queued by DestroySocket, then empties the queue. DeleteSocket
            // changes only m_mapSocketList, so enumerating the destroyed map while deleting is
            // allowed.
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.OK;

            Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);
            foreach (DictionaryEntry map in this.m_mapDestroyedSocket)
            {
                BaseSocket pSocket = ((BaseSocket)map.Value);
                DeleteSocket(pSocket);
            }
            this.m_mapDestroyedSocket.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);

            return ret;
        }

        // 全ソケットのポーリング
        public SOCKETMANAGER_RET_CODE Poll(int i_iTimeout)
        {
            SOCKETMANAGER_RET_CODE ret = SOCKETMANAGER_RET_CODE.OK;

            // ソケットのポーリング
            foreach (DictionaryEntry map in m_mapSocketList)
            {
                BaseSocket pSocket = ((BaseSocket)map.Value);
                pSocket.Poll();
            }

            // 送信ポーリングを要求しているソケットにポーリングリクエストを設定する
            Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);
            foreach (DictionaryEntry map in this.m_mapOutPollingRequestSocketList)
            {
                BaseSocket pSocket = ((BaseSocket)map.Value);
                // Queued sockets get READ and WRITE set; the queue is then cleared, so each
                // request applies to exactly one Poll.
                pSocket.SetEvent(BaseSocket.EventFlag.READ | BaseSocket.EventFlag.WRITE);
            }
            this.m_mapOutPollingRequestSocketList.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);

            return ret;
        }

        // メンバ変数
        private SM_STATE m_State;
        private Boolean m_bTerminate;
        /// <summary>
        /// Registered sockets keyed by the ID from AppendSocket.
        /// </summary>
        private Hashtable m_mapSocketList;
        /// <summary>
        /// Sockets awaiting write polling, keyed by ID and cleared at the end of each Poll.
        /// </summary>
        private Hashtable m_mapOutPollingRequestSocketList;
        /// <summary>
        /// Destroyed sockets awaiting deletion by CheckAll.
        /// </summary>
        private Hashtable m_mapDestroyedSocket;
        /// <summary>
        /// Next ID to hand out; it starts at 1 and is reset by Initialize.
        /// </summary>
        private uint m_uiNextSocketId;
        private int m_SocketListMutex;
        private int m_SetOutPollingRequestSocketListMutex;
        private int m_DestroyedSocketListMutex;
    }
}
