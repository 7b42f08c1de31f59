/*
 * Manages one outgoing TCP connection and its buffered traffic. Connect parses the host or starts
 * a DNS lookup, and each resulting address gets its own asynchronous connect. The first socket to
 * finish is stored in m_sd and later ones are closed; FuncConnected then switches the notify
 * delegate to receiving and calls EnableNonBlocking. After that, OnNotify drives the work: read
 * events run Recv into m_pRecvBuf and hand it to the connector, and write events run Send.
 * Outgoing data enters through Post into m_pPostBuf and is swapped into m_pSendBuf once the send
 * buffer drains, while PollResult tells the poller whether to keep the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace zalvano
{
    //チャネルでもある
    public class ConnectedSocket : BaseSocket
    {
		/// <summary>
		/// Values kept in m_ConnectState. It starts UNCONNECTED, becomes CONNECTED in FuncConnected
		/// and DISCONNECT when the peer closes the stream. It becomes ERROR when a connect attempt
		/// fails while no socket has yet been accepted.
		/// </summary>
		public const int CONNECT_STATE_UNCONNECTED	= 0;
		public const int CONNECT_STATE_CONNECTED	= 1;
		public const int CONNECT_STATE_DISCONNECT	= 2;
		public const int CONNECT_STATE_ERROR		= 3;
		
        /// <summary>
        /// バッファの初期サイズ
        /// </summary>
        public static uint DEFAULT_BUF_SIZE = 4096;

        /// <summary>
        /// Accumulates received bytes and is handed whole to the connector by FuncReceive; Recv
        /// doubles its capacity whenever it is full.
        /// </summary>
        protected DataBuffer m_pRecvBuf;
        /// <summary>
        /// 送信バッファ
        /// </summary>
        protected DataBuffer m_pSendBuf;
        /// <summary>
        /// 送信予約バッファ
        /// </summary>
        protected DataBuffer m_pPostBuf;
        /// <summary>
        /// 接続済みかどうか
        /// true=接続（Socket通信を確立）ずみ
        /// </summary>
        private bool m_bConnected;
        /// <summary>
        /// 通知関数
        /// ソケットの状態を通知する
        /// </summary>
        private notifyDelegate m_fnNotify;
		
		/// <summary>
		/// ソケットの接続状態
		/// </summary>
		protected int							m_ConnectState;

		/// <summary>
		/// Socket error code of the last failed connect attempt, set only while m_sd was still
		/// null; Connect resets it to 0.
		/// </summary>
		protected int							m_ConnectErrorCode;
		
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_uiRecvBufSize">受信バッファの初期サイズ</param>
        /// <param name="i_uiSendBufSize">送信バッファの初期サイズ</param>
        public ConnectedSocket(uint i_uiRecvBufSize, uint i_uiSendBufSize)
        {
            m_sd = null;
            m_pRecvBuf = new DataBuffer(i_uiRecvBufSize);
            m_pSendBuf = new DataBuffer(i_uiSendBufSize);
            // The post buffer is sized like the send buffer because Send swaps the two objects
            // back and forth.
            m_pPostBuf = new DataBuffer(i_uiSendBufSize);
            m_bConnected = false;
            // Until a connection is made the notify delegate points at FuncDisconnected;
            // FuncConnected replaces it with FuncReceive.
            m_fnNotify = FuncDisconnected;
			
			m_ConnectState = CONNECT_STATE_UNCONNECTED;
			
			m_ConnectErrorCode = 0;
        }

        /// <summary>
        /// サーバに接続する
        /// </summary>
        /// <param name="host">接続先ホスト名またはIPアドレス</param>
        /// <param name="port">接続先ポート番号</param>
        /// <returns>戻り値
        ///  0:成功	 -1:失敗
        /// </returns>
        public int Connect(string host, int port)
        {
            // Nothing changes nRetCode, so Connect returns 0 in every case; success or failure
            // shows up later in m_ConnectState, m_ConnectErrorCode and IsConnected.
            int nRetCode = 0;
            // Clearing m_sd lets the CompareExchange in EndConnect accept the first socket of this
            // new attempt.
            m_sd = null;
			m_ConnectState = CONNECT_STATE_UNCONNECTED;
			m_ConnectErrorCode = 0;
			
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                BeginConnect(address, port);
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    BeginGetAddress(string.Format("64:ff9b::{0}", host), port);
                }
            }
            else
            {
                // Names are resolved asynchronously and every returned address is tried from
                // EndGetAddress.
                BeginGetAddress(host, port);
            }
            return nRetCode;
        }

        /// <summary>
        /// Starts one asynchronous connect and passes the socket itself as the state object, so
        /// OnEndConnect can finish or close it.
        /// </summary>
        protected void BeginConnect(IPAddress ipAddress, int port)
        {
            try
            {
                Socket socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.BeginConnect(ipAddress, port, OnEndConnect, socket);
            }
            catch (SocketException e)
            {
                int code = e.ErrorCode;
                // AddressFamilyNotSupported, raised when a socket of that family cannot be created
                // (for example IPv6 on a host without it), is not logged.
                if (code != (int)SocketError.AddressFamilyNotSupported)
                {
                    Logger.MLNLOG_ERR((e.ErrorCode + " " + e.ToString()));
                }
            }
            catch (Exception e)
            {
                Logger.MLNLOG_ERR(e.ToString());
            }
        }

        protected void EndConnect(Socket socket)
        {
            // 同時に完了した接続試行のうち、採用するソケットは一つだけ
            if (System.Threading.Interlocked.CompareExchange(ref m_sd, socket, null) == null)
            {
                FuncConnected();
			}
			else
			{
				socket.Close();
			}
        }

        protected void OnEndConnect(IAsyncResult result)
        {
            try
            {
                Socket socket = (Socket)result.AsyncState;
                socket.EndConnect(result);
                EndConnect(socket);
            }
            catch (SocketException e)
            {
                ((Socket)result.AsyncState).Close();
                // A failure that arrives after another attempt already succeeded leaves the
                // connect state and error code untouched.
                if (m_sd == null)
                {
                    // 接続できたソケットがまだなければエラーを記録する
                    m_ConnectState = CONNECT_STATE_ERROR;
                    m_ConnectErrorCode = e.ErrorCode;
                }
                switch (e.ErrorCode)
                {
                    // These reachability failures are not logged; any other socket error is.
                    case (int)SocketError.NetworkUnreachable:
                    case (int)SocketError.TimedOut:
                    case (int)SocketError.HostUnreachable:
                        break;
                    default:
                        Logger.MLNLOG_ERR((e.ErrorCode + " " + e.ToString()));
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.MLNLOG_ERR(e.ToString());
            }
        }

        protected void BeginGetAddress(string host, int port)
        {
            try
            {
                // The port travels as the async state and comes back in OnEndGetAddress.
                Dns.BeginGetHostAddresses(host, OnEndGetAddress, port);
            }
            catch (SocketException e)
            {
                Logger.MLNLOG_ERR((e.ErrorCode + " " + e.ToString()));
            }
            catch (Exception e)
            {
                Logger.MLNLOG_ERR(e.ToString());
            }
        }

        protected void EndGetAddress(IPAddress[] ipAddresses, int port)
        {
            // If some attempt has already connected, the lookup result is ignored.
            if (m_sd != null) { return; }

            foreach (IPAddress ipAddress in ipAddresses)
            {
                BeginConnect(ipAddress, port);
            }
        }

        protected void OnEndGetAddress(IAsyncResult result)
        {
            try
            {
                EndGetAddress(Dns.EndGetHostAddresses(result), (int)result.AsyncState);
            }
            catch (SocketException e)
            {
                int code = e.ErrorCode;
                if (code != (int)SocketError.HostNotFound)
                {
                    Logger.MLNLOG_ERR((e.ErrorCode + " " + e.ToString()));
                }
            }
            catch (Exception e)
            {
                Logger.MLNLOG_ERR(e.ToString());
            }
        }

        /// <summary>
        /// 予約送信バッファにデータを蓄積する
        /// </summary>
        /// <param name="pSend">送信データ</param>
        /// <param name="i_uiSize">送信データのサイズ</param>
        /// <returns>戻り値
        /// 送信予約バッファにコピーしたデータ量
        ///  0の場合、送信予約バッファに余裕がなく送信データを全部コピーできない
        /// </returns>
        public uint Post(byte[] pSend, uint i_uiSize)
        {
            // Empty input returns 0 without touching the buffer, the same value as a failed copy.
            if (i_uiSize == 0)
            {
                return 0;
            }

            bool bEmpty = false;
            uint uiSize = 0;

            bEmpty = (m_pPostBuf.GetPos() == 0);
            // CopyBuf is all-or-nothing: with 4096 bytes of capacity and 4000 already queued,
            // posting 200 bytes copies nothing and returns 0.
            uiSize = m_pPostBuf.CopyBuf(pSend, i_uiSize);

            // Write polling is requested only on the empty-to-non-empty transition; data posted
            // before connection is scheduled by FuncConnected instead.
            if (IsConnected())
            {
                if ((bEmpty && uiSize > 0) && (m_refSocketManager != null))
                {
                    m_refSocketManager.SetOutPolling(this);
                }
            }

            return uiSize;
        }

        /// <summary>
        /// 送信バッファにたまっているデータを送信する
        /// 送信できなかった場合は送信バッファに残ったままになる
        /// </summary>
        /// <returns>戻り値
        /// </returns>
        public virtual SocketReturnCode Send()
        {
            SocketReturnCode retCode = SocketReturnCode.OK;
            try
            {
                // Nothing is sent once destroyed or before the connection is up; the result is
                // then OK.
                if (!m_bDestroy && m_bConnected)
                {
                    uint uSize = 0;

                    DataBuffer pEasySendBuf = m_pSendBuf;
                    if (pEasySendBuf.GetPos() > 0)
                    {
                        retCode = Send(pEasySendBuf.GetBuf(0), pEasySendBuf.GetPos(), ref uSize);
                        if (uSize > 0)
                        {
                            // Only the bytes the socket accepted are removed; the rest stays at
                            // the front for the next write event.
                            pEasySendBuf.ClearBuf(uSize);
                        }
                    }

                    // Once the send buffer is empty the two buffers swap roles: queued posts
                    // become the data to send and the drained buffer receives new posts.
                    if (pEasySendBuf.GetPos() <= 0)	// 送信バッファが空になった時
                    {
                        m_pSendBuf = m_pPostBuf;
                        m_pPostBuf = pEasySendBuf;
                        pEasySendBuf = m_pSendBuf;

                        uSize = 0;
                        if (pEasySendBuf.GetPos() > 0)
                        {
                            // The code returned is that of the last send attempted; AGAIN keeps
                            // write polling on through PollResult.
                            retCode = Send(pEasySendBuf.GetBuf(0), pEasySendBuf.GetPos(), ref uSize);
                            if (uSize > 0)
                            {
                                pEasySendBuf.ClearBuf(uSize);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are only printed; retCode keeps the value of the last completed step.
                Console.WriteLine(e.ToString());
            }

            return retCode;
        }

        protected SocketReturnCode Send(byte[] pSend, uint i_uiSize, ref uint o_uiSize)
        {
            SocketReturnCode retCode = SocketReturnCode.OK;

            // o_uiSize is 0 on every early return and on any exception, so callers clear nothing.
            o_uiSize = 0;

            if (m_bDestroy)
            {
                return retCode;
            }

            if (!m_bConnected)
            {
                return retCode;
            }

            if (pSend == null)
            {
                return retCode;
            }

            if (i_uiSize == 0)
            {
                return retCode;
            }

            try
            {
                int n_uiSize = 0;

                n_uiSize = m_sd.Send(pSend, (int)i_uiSize, SocketFlags.None);
                // A short write, e.g. 1000 of 4096 bytes, is reported as AGAIN with o_uiSize 1000,
                // so the caller drops just those bytes.
                if (n_uiSize < i_uiSize)
                {
                    retCode = SocketReturnCode.AGAIN;
                    Console.WriteLine("Check");
                }

                o_uiSize = (uint)n_uiSize;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
            {
                // 送信バッファがいっぱいなので、次の書き込み通知で送る
                retCode = SocketReturnCode.AGAIN;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Any other failure is ERROR, which PollResult turns into false for a write event.
                retCode = SocketReturnCode.ERROR;
            }
            return retCode;
        }

        /// <summary>
        /// ソケットから受信する
        /// </summary>
        /// <returns>戻り値
        /// OK / DISCONNECT
        /// </returns>
        public SocketReturnCode Recv()
        {
            SocketReturnCode retCode = SocketReturnCode.OK;

            if (m_bDestroy)
            {
                return retCode;
            }

            if (!m_bConnected)
            {
                return retCode;
            }

            bool bRetry;
            do
            {
                bRetry = false;
                uint uiRemain = m_pRecvBuf.Available();
                // A full buffer is doubled before reading, e.g. 4096 bytes all unconsumed becomes
                // 8192 with 4096 free, so the next read has room.
                if (uiRemain == 0)
                {
                    uint uiSize = m_pRecvBuf.GetBufSize();
                    uiSize *= 2;
                    // バッファを拡張する
                    m_pRecvBuf.Resize(uiSize);

                    // 再取得
                    uiRemain = m_pRecvBuf.Available();
                    Utility.ZALVANO_TRACE_LOG("Recv buffer is insufficient, resize buffer");
                }

                try
                {
                    // A fresh array the size of the free space is read into, then the helper
                    // copies what arrived into m_pRecvBuf.
                    byte[] pTmpBuf = new byte[uiRemain];
                    uint uiRetBufSize = 0;
                    retCode = Recv(pTmpBuf, uiRemain, ref uiRetBufSize);

                    if (SocketReturnCode.OK == retCode ||
                        SocketReturnCode.AGAIN == retCode)
                    {
                        // AGAIN means the read filled all the free space, so more data may be
                        // waiting; the loop runs again and the next pass grows the buffer. A read
                        // ending on WouldBlock returns OK and stops the loop.
                        if (SocketReturnCode.AGAIN == retCode || m_pRecvBuf.Available() == 0)
                        {
                            bRetry = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::Recv " + e.ToString());
                    retCode = SocketReturnCode.ERROR;
                    break;
                }
            }
            while (bRetry);

            return retCode;
        }

        protected SocketReturnCode Recv(byte[] pRecv, uint i_uiSize, ref uint o_uiSize)
        {
            SocketReturnCode retCode = SocketReturnCode.OK;

            try
            {
                // Reads up to the array length, which the caller makes equal to i_uiSize.
                int uiRet = m_sd.Receive(pRecv, pRecv.Length, SocketFlags.None);
                if (uiRet > 0)
                {
                    m_pRecvBuf.CopyBuf(pRecv, (uint)uiRet);
                    // Filling the request exactly returns AGAIN so Recv loops to drain the socket.
                    if (uiRet == i_uiSize)
                    {
                        retCode = SocketReturnCode.AGAIN;
                    }
                }
                else if (uiRet == 0)
                {
                    // A zero-byte read means the peer closed the stream.
                    retCode = SocketReturnCode.DISCONNECT;
					m_ConnectState = CONNECT_STATE_DISCONNECT;
                }
                o_uiSize = (uint)uiRet;
            }
            catch (SocketException e)
            {
                SocketError code = e.SocketErrorCode;
                // WouldBlock falls through both branches: no data is pending, so OK is returned
                // and o_uiSize is left unchanged.
                if (code == SocketError.ConnectionAborted)
                {
                    // 接続が中断された
                    retCode = SocketReturnCode.DISCONNECT;
                }
                else if (code != SocketError.WouldBlock)	// 非ブロッキングで受信データがないときは OK
                {
                    // 相手からのリセットなど: ソケットを破棄させる
                    Logger.MLNLOG_DEBUG("SocketException : ConnectedSocket::Recv ErrorCode=" + e.ErrorCode + " " + e.ToString());
                    retCode = SocketReturnCode.ERROR;
                }
            }
            catch (Exception e)
            {
                Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::Recv " + e.ToString());
            }
            return retCode;
        }

        protected override SocketReturnCode OnNotify(bool bRead)
        {
            // Until a connect attempt has succeeded there is no socket, and any event is reported
            // as OK.
            if (m_sd == null) { return SocketReturnCode.OK; }

            SocketReturnCode retCode = SocketReturnCode.OK;
            if (m_bConnected)
            {
                // Read events go through the delegate, which is FuncReceive once connected; write
                // events drain the buffers.
                if (bRead) { retCode = m_fnNotify(); }
                else { retCode = Send(); }
            }
            return retCode;
        }

        /// <summary>
        /// ソケットが閉じたときに呼ばれる処理
        /// </summary>
        public override void OnClosed()
        {
            // Detaches this socket from its connector, if it has one.
            if (m_Connector != null)
            {
                m_Connector.DeregisterSocket(this);
            }
        }

        protected override bool PollResult(bool bRead, SocketReturnCode code)
        {
            bool bRet = true;
            if (!bRead)
            {
                switch (code)
                {
                    // AGAIN leaves the WRITE flag set, so writability is reported again and Send
                    // resumes with the leftover bytes.
                    case SocketReturnCode.AGAIN:
                        break;
                    case SocketReturnCode.OK:
                        if (IsConnected())
                        {
                            // A completed send clears WRITE so write events stop until Post
                            // requests polling again.
                            m_EventFlag &= ~EventFlag.WRITE;
                        }

                        break;
                    default:
                        // Any other write result, such as ERROR, returns false.
                        bRet = false;
                        break;
                }
            }
            else if (code == SocketReturnCode.DISCONNECT || code == SocketReturnCode.ERROR)
            {
                // 受信で切断・エラーを検知したらソケットを破棄させる
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// 接続完了したとき呼ばれる処理
        /// </summary>
        /// <returns>戻り値</returns>
        protected SocketReturnCode FuncConnected()
        {
            SocketReturnCode retcode = SocketReturnCode.ERROR;

            try
            {
                m_fnNotify = FuncReceive; // 受信準備
                m_bConnected = true;

                retcode = SocketReturnCode.OK;

				m_ConnectState = CONNECT_STATE_CONNECTED;

                // Called only after the connect completes; the Send and Recv helpers treat
                // WouldBlock as AGAIN and as no data respectively.
                EnableNonBlocking(true, 0);

                // 送信
                if (0 < m_pPostBuf.GetPos())
                {
                    m_refSocketManager.SetOutPolling(this);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return retcode;
        }

        ///  通知関数 データ受信
        protected SocketReturnCode FuncReceive()
        {
            SocketReturnCode retCode = SocketReturnCode.ERROR;

            SocketReturnCode sock_ret = Recv();
            if (sock_ret == SocketReturnCode.ERROR ||
                sock_ret == SocketReturnCode.DISCONNECT)
            {
                retCode = sock_ret;
            }
            else if (m_Connector == null ||
                      m_Connector.NotifyReceive(this, m_pRecvBuf) == Connector.CONNECTOR_RET_CODE.OK)
            {
                retCode = SocketReturnCode.OK;
            }

            return retCode;
        }

        protected SocketReturnCode FuncDisconnected()
        {
			// Only records the DISCONNECT state and reports OK.
			m_ConnectState = CONNECT_STATE_DISCONNECT;
			
			return SocketReturnCode.OK;
        }

        /// <summary>
        /// ソケットが接続中かを返す
        /// </summary>
        /// <returns>true=接続済み,false=未接続</returns>
        public bool IsConnected()
        {
            return m_bConnected;
        }

        /// <summary>デリゲート定義</summary>
        private delegate SocketReturnCode notifyDelegate();
    }
}
