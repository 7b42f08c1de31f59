/*
 * Binds ConnectedSockets to message handling. Registered sockets are kept in a map keyed by socket
 * ID and are told that this connector owns them. NotifyReceive asks ParseMessage for one complete
 * message at a time from a moving offset, passes each one to ProcMessage, then discards the bytes
 * it consumed. Derived classes supply the parsing and processing; the base versions parse nothing
 * and reject everything.
 */
using System.Collections;

namespace zalvano
{
    public class SocketConnector : Connector
    {
        protected Hashtable m_mapSocket;
        protected SocketManager m_pSocketManager;

        public SocketConnector()
        {
            m_mapSocket = new Hashtable();
        }

        /*
		    * 機能概要	：ソケットマネージャの設定.
		    * 返却値	：なし
		    * 引数1		：マネージャのインスタンス
        */
        public void SetSocketManager(SocketManager i_pSocketManager)
        {
            this.m_pSocketManager = i_pSocketManager;
        }

        /*
		    * 機能概要	：登録されているソケットから検索して返す.
		    * 返却値	：ソケットのインスタンス
		    * 引数1		：検索するソケットのID
        */
        public ConnectedSocket GetSocketFromId(uint i_uiSocketId)
        {
            // The Hashtable indexer yields null for an ID that is not registered, so callers get
            // null rather than an exception.
            return (ConnectedSocket)m_mapSocket[i_uiSocketId];
        }
        /*
		    * 機能概要	：コネクター内にソケットを登録する.
		    * 返却値	：なし
		    * 引数1		：ソケットのインスタンス
        */
        public void RegisterSocket(ConnectedSocket i_pSocket)
        {
            // Registering a socket whose ID is already present replaces the earlier entry.
            m_mapSocket[i_pSocket.GetId()] = i_pSocket;
            i_pSocket.SetConnector(this);
        }

        /*
		    * 機能概要	：コネクター内のソケットの登録を解除する.
		    * 返却値	：なし
		    * 引数1		：ソケットのインスタンス
        */
        public virtual void DeregisterSocket(ConnectedSocket i_pSocket)
        {
            if (i_pSocket != null)
            {
                this.m_mapSocket.Remove(i_pSocket.GetId());
                i_pSocket.SetConnector(null);
            }
        }

        // 受信メッセージを通知する
        /*
		    * 機能概要	：受信したメッセージをコネクター内の登録ソケットに渡す.
		    * 返却値	：通知結果
		    * 引数1		：ソケットのインスタンス
        */
        public Connector.CONNECTOR_RET_CODE NotifyReceive(
            ConnectedSocket i_pSocket,
            DataBuffer i_pBuffer)
        {
            Connector.CONNECTOR_RET_CODE ret = Connector.CONNECTOR_RET_CODE.OK;

            uint lastOffset = 0;
            uint retSize = 0;
            byte[] data = null;

            // Example: the buffer holds two 10-byte messages and 4 bytes of a third. Parsing at
            // offsets 0 and 10 succeeds, returns null at 20, and ClearBuf(20) is called, so the
            // partial message stays for the next receive.
            while ((data = ParseMessage(i_pBuffer, lastOffset, ref retSize)) != null)
            {
                if (ProcMessage(i_pSocket, data, retSize) != Connector.CONNECTOR_RET_CODE.ERROR)
                {
                    lastOffset += retSize;
                }
                else
                {
                    // Returning here skips ClearBuf, so the messages already processed are not
                    // removed from the buffer.
                    return Connector.CONNECTOR_RET_CODE.ERROR;
                }
            }

            i_pBuffer.ClearBuf(lastOffset);
            return ret;
        }

        // ソケットにメッセージを送信する
        protected Connector.CONNECTOR_RET_CODE PostMessage(ConnectedSocket i_pSocket, byte[] i_pBytes, uint i_uiSize)
        {
            Connector.CONNECTOR_RET_CODE ret = Connector.CONNECTOR_RET_CODE.ERROR;

            if (i_pSocket != null)
            {
                uint uiRes = i_pSocket.Post(i_pBytes, i_uiSize);
                // A post counts as sent only when Post reports at least the requested size; a
                // partial post returns ERROR.
                if (i_uiSize <= uiRes)
                {
                    ret = Connector.CONNECTOR_RET_CODE.OK;
                }
            }

            return ret;
        }
        protected virtual byte[] ParseMessage(DataBuffer i_pBuffer, uint i_uiOffset, ref uint o_uiSize) { return null; }
        protected virtual Connector.CONNECTOR_RET_CODE ProcMessage(ConnectedSocket i_pSocket, byte[] i_pBytes, uint i_uiSize) { return Connector.CONNECTOR_RET_CODE.ERROR; }
    }
}
