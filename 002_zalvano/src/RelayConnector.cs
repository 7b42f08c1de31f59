using System;
using BlowFishCS;
using System.Security.Cryptography;
using LZ4s;

namespace zalvano
{
	public class RelayConnector : SocketConnector
	{
		private static ulong INVALID_CLIENT_ID =  0xFFFFFFFFFFFFFFFF;

		public const int CONNECT_STATE_UNCONNECTED = 0;
		public const int CONNECT_STATE_CONNECTED = 1;
		public const int CONNECT_STATE_DISCONNECT = 2;
		public const int CONNECT_STATE_ERROR = 3;

		protected ProcessUnit m_ProcessUnit;
		protected uint m_uiSocketId;
		protected int m_iPort;
		protected string m_pAddress;
		protected Boolean m_bDirect;
		protected Boolean m_bCompress;
		protected ulong m_uiClientId;
		protected ulong m_SendPUUID;
		protected RSACryptoServiceProvider m_pRSA;
		protected UInt32 m_CryptFlag;
		protected byte[] m_CryptCommonKey;
		private BlowFish m_Blowfish;

		public RelayConnector(Boolean bCompress)
		{
			try {
				m_uiSocketId = 0;
				m_bDirect = false;
				m_bCompress = bCompress;
				m_iPort = 0;
				m_pAddress = "0.0.0.0";
				m_uiClientId = INVALID_CLIENT_ID;
				m_SendPUUID = ProcessUnitManager.INVALID_PUUID;
				m_ProcessUnit = null;
				InitializeCryptoRSA();
			}
			catch (Exception e)
			{
				Utility.ZALVANO_TRACE_LOG(e.GetType().FullName + "の例外が発生しました。" + e.ToString());
				m_pRSA = null;
			}
		}

		private void InitializeCryptoRSA()
		{
			Logger.MLNLOG_DEBUG("CRYPTO");
			m_CryptFlag = 0;
			m_CryptCommonKey = new byte[16];
			m_pRSA = new RSACryptoServiceProvider(1024);

			RSAParameters rsaParameter = new RSAParameters();
			byte[] exponent = new byte[]{0x01, 0x00, 0x01};
			rsaParameter.Exponent = exponent;
			rsaParameter.Modulus = new byte[128];  /* RSA_MODULUS_PLACEHOLDER */
			rsaParameter.D = new byte[128];        /* RSA_D_PLACEHOLDER */
			rsaParameter.DP = new byte[64];        /* RSA_DP_PLACEHOLDER */
			rsaParameter.DQ = new byte[64];        /* RSA_DQ_PLACEHOLDER */
			rsaParameter.InverseQ = new byte[64];  /* RSA_INVERSEQ_PLACEHOLDER */
			rsaParameter.P = new byte[64];         /* RSA_P_PLACEHOLDER */
			rsaParameter.Q = new byte[64];         /* RSA_Q_PLACEHOLDER */
			m_pRSA.ImportParameters(rsaParameter);
		}

		public Boolean IsEndSetup()
		{
			if (m_uiClientId == INVALID_CLIENT_ID) {
				return false;
			}
			return true;
		}

		public Boolean IsAliveSocket()
		{
			if (m_uiSocketId == 0) {
				return false;
			}
			ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
			if (pSocket == null) {
				return false;
			}
			if (pSocket.IsDestroy() || !pSocket.IsConnected()) {
				return false;
			}
			return true;
		}

		public CONNECTOR_RET_CODE Setup(int i_iPort, string i_pAddress)
		{
			CONNECTOR_RET_CODE eStatus =  CONNECTOR_RET_CODE.OK;

			ConnectorThreadLock();

			if (m_uiClientId == INVALID_CLIENT_ID) {
				m_CryptFlag = 0;
				ConnectedSocket pSocket = CreateSocket(i_pAddress, i_iPort);

				m_iPort = i_iPort;
				m_pAddress = i_pAddress;

				PACKET_CLC_REGCONNECTION_REQ packetRegConn;
				packetRegConn.clientIdGlobal = 0;

				EndianStream pBody = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				packetRegConn.put(pBody);

				PACKET_HEADER ph;
				ph.type = m_bDirect ? (uint)COMMID.ADDR_COMM_REQ : (uint)COMMID.NORMAL_COMM_REQ;
				ph.dadr = 0;
				ph.sadr = 0;
				ph.size = (ushort)pBody.size();

				EndianStream pSendBuffer = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				ph.put(pSendBuffer);
				pSendBuffer.combine(pBody);

				PostMessage(pSocket, pSendBuffer.getBuffer(), pSendBuffer.size());

				eStatus = CONNECTOR_RET_CODE.OK;
			}

			ConnectorThreadUnlock();
			return eStatus;
		}

		public ConnectedSocket CreateSocket(string i_pAddress, int i_iPort)
			{
			ConnectedSocket pSocket = m_pSocketManager.CreateConnectedSocket(ConnectedSocket.DEFAULT_BUF_SIZE, ConnectedSocket.DEFAULT_BUF_SIZE);

			pSocket.Connect(i_pAddress, i_iPort);
			m_uiSocketId = pSocket.GetId();
			RegisterSocket(pSocket);

			Utility.ZALVANO_TRACE_LOG("RelayConnector::Create Socket " + m_uiSocketId.ToString());

			return pSocket;
		}

		override public void DeregisterSocket(ConnectedSocket i_pSocket)
		{
			if (m_ProcessUnit != null) {
				MessageMeta pMetaInfo = new MessageMeta(MessageFactory.MSGH_FROM_CONNECTOR,
														MessageFactory.MSGID_CONNECTOR_DISCONNECTED,
														0,
														m_SendPUUID);
				EndianStream pEndianBuffer = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				PACKET_CLC_CONDISCONNECTED dscon; dscon.clientId = m_uiClientId; dscon.put(pEndianBuffer);
				pMetaInfo.SetData(pEndianBuffer.size(), pEndianBuffer.getBuffer());

				m_ProcessUnit.ReceiveMessage(pMetaInfo);
			}
			base.DeregisterSocket(i_pSocket);
			m_uiSocketId = 0;
			m_uiClientId = INVALID_CLIENT_ID;
			m_SendPUUID = ProcessUnitManager.INVALID_PUUID;
		}

		protected override byte[] ParseMessage(DataBuffer i_pBuffer, uint i_uiOffset, ref UInt32 o_uiSize)
		{
			byte[] pResult = null;
			o_uiSize = 0;

			if (i_pBuffer.GetPos() > i_uiOffset) {
				uint uilength = i_pBuffer.GetPos() - i_uiOffset;

				if (uilength >= 22u) {
					pResult = i_pBuffer.GetBuf(i_uiOffset);
					EndianStream pHeader = new EndianStream(pResult, 22u, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
					PACKET_HEADER st_packet_header = new PACKET_HEADER();
					st_packet_header.get(pHeader);

					if (uilength >= (uint)(st_packet_header.size + 22)) {
						o_uiSize = st_packet_header.size + 22u;
					}
				}
			}

			if (o_uiSize > 0) {
				return pResult;
			}
			else {
				o_uiSize = 0;
				return null;
			}
		}

		protected override CONNECTOR_RET_CODE ProcMessage(
							   ConnectedSocket i_pSocket,
							   Byte[] i_pBytes,
							   UInt32 i_uiSize)
		{
			CONNECTOR_RET_CODE eStatus = CONNECTOR_RET_CODE.OK;
			ConnectorThreadLock();

			try {
				EndianStream buffer = new EndianStream(i_pBytes, i_uiSize, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				PACKET_HEADER header = new PACKET_HEADER();
				header.get(buffer);

				switch (header.type) {
				case (uint)COMMID.NORMAL_COMM_RES:
				case (uint)COMMID.ADDR_COMM_RES: {
					PACKET_CLC_REGCONNECTION_RES packetReg = new PACKET_CLC_REGCONNECTION_RES();

					packetReg.get(buffer);
					m_uiClientId = packetReg.clientId;
					if (!m_bDirect) {
						m_SendPUUID = m_uiClientId;
					}

					KeyRequest();
				}
					break;
				case (uint)COMMID.NORMAL_MESSAGE:
				case (uint)COMMID.ADDR_MESSAGE: {
					PACKET_HEADER st_header = new PACKET_HEADER();
					st_header.get(buffer);
					
					if (st_header.type == (uint)MessageFactory.MSGID_SYSTEM_NEW_PU_NOTIFY) {
						PACKET_PNW_PUID puid = new PACKET_PNW_PUID(); puid.get(buffer);
						m_SendPUUID = puid.puUniqueId;
					} else {
						MessageMeta pMessageMeta = new MessageMeta(MessageFactory.MSGH_FROM_ZALVANO, st_header.type, st_header.dadr, st_header.sadr);
						byte[] pBodyBuf = pMessageMeta.GetDataBuffer(st_header.size);
						buffer.read(pBodyBuf, pMessageMeta.size());
						m_ProcessUnit.ReceiveMessage(pMessageMeta);
					}
				}
					break;			
				case (uint)COMMID.CRYPTO_COMM_RES:
				case (uint)COMMID.COMPRESS_CRYPTO_COMM_RES: {
					byte[]      wkCommonKey;
					{
						if (m_pRSA != null) {
							if (header.size > 0) {
								wkCommonKey = new byte[header.size];

								if (wkCommonKey != null) {
									buffer.read(wkCommonKey, header.size);
									m_CryptCommonKey = m_pRSA.Decrypt(wkCommonKey, false);
									m_CryptFlag = ((uint)COMMID.COMPRESS_CRYPTO_COMM_RES == header.type) ? (uint)((uint)ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT|(uint)ZALVANO_CONST.ZALVANO_CRYPTO_COMPRESS) : (uint)ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT;
									m_Blowfish = new BlowFish(m_CryptCommonKey);
								}
							}
						}
					}
				}
					break;
				case (uint)COMMID.NORMAL_MESSAGE_STREAM:
				case (uint)COMMID.NORMAL_COMPRESS_MESSAGE:
				case (uint)COMMID.ADDR_MESSAGE_STREAM:
				case (uint)COMMID.ADDR_COMPRESS_MESSAGE:	{
					UInt16       rawBufLength;
					UInt16       encBodyLength;
					Byte[]       encryptedBody;
					Byte[]       relayedBody;
					Byte[]       relayedData;
					EndianStream relayedBuf;
					PACKET_HEADER relayedPacket;

					buffer.get(out rawBufLength);
					encBodyLength = (UInt16)(header.size - sizeof(UInt16));

					encryptedBody = new byte[encBodyLength];
					relayedPacket = new PACKET_HEADER();
					relayedBody = null;
					relayedData = null;

					byte[] unwrapped = buffer.readRest();
					buffer.addReadPos(encBodyLength);

					if (DecryptData(unwrapped, encBodyLength, out encryptedBody)) {
						if((uint)COMMID.NORMAL_COMPRESS_MESSAGE == header.type ||
						   (uint) COMMID.ADDR_COMPRESS_MESSAGE == header.type) {
							const int MAX_DECOMPRESS_LENGTH = 65536 * 1; // per One unit
							int      uncompressedLength;

							relayedBody = new byte[MAX_DECOMPRESS_LENGTH];

							uncompressedLength = LZ4Codec.Decode32(encryptedBody, 0, rawBufLength, relayedBody, 0, MAX_DECOMPRESS_LENGTH, false);
							if(uncompressedLength > 0) {
								relayedData = relayedBody;
								rawBufLength = (UInt16)uncompressedLength;
							} else {
								throw new Exception("Decompress Error");
							}
						} else {
							relayedData = encryptedBody;
						}								
					}

					if (relayedData == null) {
						throw new Exception("Decrypt Error");
					}

					relayedBuf = new EndianStream(relayedData, rawBufLength, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
					relayedPacket.get(relayedBuf);
						
					if (relayedPacket.type == (uint)MessageFactory.MSGID_SYSTEM_NEW_PU_NOTIFY) {
						PACKET_PNW_PUID puid = new PACKET_PNW_PUID(); puid.get(relayedBuf);
						m_SendPUUID = puid.puUniqueId;
					} else {
						MessageMeta pMessageMeta = new MessageMeta(MessageFactory.MSGH_FROM_ZALVANO, relayedPacket.type, relayedPacket.dadr, relayedPacket.sadr);
						byte[]      pBodyBuf = pMessageMeta.GetDataBuffer(relayedPacket.size);

						relayedBuf.read(pBodyBuf, pMessageMeta.size());
						m_ProcessUnit.ReceiveMessage(pMessageMeta);
					}
				}
					break;
				case (uint)COMMID.PLAIN_MESSAGE: {
					MessageMeta pMessageMeta = new MessageMeta(MessageFactory.MSGH_FROM_ZALVANO, header.type, header.dadr, header.sadr);
					byte[] pBodyBuf = pMessageMeta.GetDataBuffer(header.size);
					buffer.read(pBodyBuf, pMessageMeta.size());
					m_ProcessUnit.ReceiveMessage(pMessageMeta);
				}
					break;
				default: {
						string s_emsg;
						Utility.DNALOG_DNA_DEBUG_RT("recv unknown type node packet (pkttype=0x%08x, dst=0x%016llx, src=0x%016llx)",
													header.type,
													header.dadr,
													header.sadr);
						s_emsg = String.Format("Parse Error : Unknown PacketID {0:d} ln.RelayConnector", header.type);
						throw new Exception( s_emsg );
					}
				}
			}
			catch ( Exception e )
			{
				Console.WriteLine( e.ToString() );
			}

			ConnectorThreadUnlock();
			return eStatus;
		}

		public CONNECTOR_RET_CODE Post(MessageMeta i_pMeta)
		{
			if (m_pRSA == null) {
				return CONNECTOR_RET_CODE.ERROR;
			}

			ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
			if (pSocket == null) {
				Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
				return CONNECTOR_RET_CODE.ERROR;
			}

			PACKET_HEADER packetHeader;
			EndianStream pBody;
			{
				packetHeader.type = i_pMeta.id;
				packetHeader.dadr = i_pMeta.dadr;
				packetHeader.sadr = i_pMeta.sadr;
				packetHeader.size = (ushort)i_pMeta.size();
				pBody = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				packetHeader.put(pBody);
				pBody.write(i_pMeta.data(), (uint)i_pMeta.size());
			}

			PACKET_HEADER wrapper= new PACKET_HEADER();
			EndianStream wrapped = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);

			if ((m_CryptFlag & (uint)ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT) == 0) {
				wrapper.type = (uint)(m_bDirect ? COMMID.ADDR_MESSAGE : COMMID.NORMAL_MESSAGE);
				wrapper.dadr = 0;
				wrapper.sadr = 0;
				wrapper.size = (ushort)(pBody.size());
				wrapper.put(wrapped);
				wrapped.combine(pBody);
			} else {
				byte[]       encBufCompressed = null;
				byte[]       encBuf = null;
				byte[]       rawBuf = pBody.getBuffer();
				UInt16       rawBufLength = (UInt16)pBody.size();

				if((m_CryptFlag & (uint)ZALVANO_CONST.ZALVANO_CRYPTO_COMPRESS) != 0) {
					int maximumOutputLength;
					int compressedLength;

					maximumOutputLength = LZ4Codec.MaximumOutputLength(rawBufLength);
					encBufCompressed = new byte[maximumOutputLength];
					compressedLength = LZ4Codec.Encode32(rawBuf, 0, rawBufLength, encBufCompressed, 0, maximumOutputLength);

					if (compressedLength > 0 &&	compressedLength < rawBufLength) {
						rawBufLength = (UInt16)compressedLength;
						rawBuf = encBufCompressed;
						wrapper.type = (uint)((m_bDirect) ? COMMID.ADDR_COMPRESS_MESSAGE : COMMID.NORMAL_COMPRESS_MESSAGE);
					}
				}

				Byte[] encryptedBody;
				UInt32 encryptedLength = GetEncryptDataSize(rawBufLength);

				if (encryptedLength >= 65534) {
					String msg = String.Format("Failed to encrypt. size = 0x{0:X}, pkttype=0x{1:X}, dst=0x{2:X}, src=0x{3:X}", encryptedLength, i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
					Utility.ZALVANO_TRACE_LOG(msg);
				}

				if (!EncryptData(rawBuf, rawBufLength, out encryptedBody)) {
					String msg = String.Format("Failed to encrypt. pkttype=0x{0:X}, dst=0x{1:X}, src=0x{2:X}", i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
					Utility.ZALVANO_TRACE_LOG(msg);
				}

				if (wrapper.type == 0) {
					wrapper.type = (uint)(m_bDirect ? COMMID.ADDR_MESSAGE_STREAM : COMMID.NORMAL_MESSAGE_STREAM);
				}

				wrapper.dadr = 0;
				wrapper.sadr = 0;
				wrapper.size = (ushort)(encryptedLength + sizeof(UInt16));
				wrapper.put(wrapped);

				wrapped.put(rawBufLength);
				wrapped.write(encryptedBody, encryptedLength);
			}

			return PostMessage(pSocket, wrapped.getBuffer(), wrapped.size());
		}

		public void RegistRequestProcessUnit()
		{
			if (!m_bDirect) {
				return;
			}

			ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
			if (pSocket == null) {
				Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
				return;
			}

			PACKET_HEADER ph;
			ph.type = (uint)COMMID.DIRECT_PROCESSUNIT_REQUEST;
			ph.dadr = 0;
			ph.sadr = m_uiClientId;
			ph.size = 0;

			EndianStream pSendBuffer = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
			ph.put(pSendBuffer);

			PostMessage(pSocket, pSendBuffer.getBuffer(), pSendBuffer.size());
		}

		protected void KeyRequest()
		{
			ConnectedSocket pSocket =GetSocketFromId( m_uiSocketId );
			if ( pSocket == null )
			{
				Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
				return;
			}

			byte[] modulus;
			int sendpackst;
			if (m_pRSA == null) {
				return;
			}

			modulus = m_pRSA.ExportParameters(false).Modulus;
			sendpackst = modulus.Length;

			EndianStream pBody = new EndianStream( modulus,(uint)sendpackst, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);

			PACKET_HEADER ph;
			ph.type = m_bCompress ? (uint)COMMID.COMPRESS_CRYPTO_COMM_REQ: (uint)COMMID.CRYPTO_COMM_REQ;
			ph.dadr = 0;
			ph.sadr = 0;
			ph.size = (ushort)pBody.size();
			EndianStream pSendBuffer = new EndianStream( EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
			ph.put( pSendBuffer );
			pSendBuffer.combine( pBody );

			PostMessage( pSocket, pSendBuffer.getBuffer(), pSendBuffer.size() );
		}
		public void SetProcessUnit( ProcessUnit rUnit)
		{
			m_ProcessUnit = rUnit;
		}

		public void SetDirectMode( Boolean bDirect)
		{
			m_bDirect = bDirect;
		}

		public uint GetEncryptDataSize(uint i_uiOrigDataSize)
		{
			long ret;
			ret = ((i_uiOrigDataSize + 7L) & ~7L);
			if( ret < 0 )
			{
				ret = 0;
			}
			return (uint)ret;
		}


		private Boolean DecryptData(byte[] i_pEncData, uint i_uiEncDataSize, out byte[] o_pDecData)
		{
			if ((i_uiEncDataSize & 7) == 0) { /* size is block length of Cipher */
				byte[] iv = new byte[8];

				m_Blowfish.IV = iv;
				o_pDecData = m_Blowfish.Decrypt_CBC( i_pEncData );

				return true;
			}
			// Decode failed.
			o_pDecData = null;
			
			return false;
		}

		private Boolean EncryptData(byte[] i_pOrigData, uint i_uiOrigDataSize, out byte[] o_pEncData)
		{
			if (i_uiOrigDataSize > 0) {
				byte[] iv = new byte[8];

				m_Blowfish.SetRandomIV();
				m_Blowfish.IV = iv;
				o_pEncData = m_Blowfish.Encrypt_CBC(i_pOrigData);
				return true;
			}

			// Encode failed.
			o_pEncData = null;			
			return false;
		}

		public ulong SendPUUID {
			get { return m_SendPUUID; }
		}

		public ulong ClientID {
			get { return m_uiClientId; }
		}

		public uint SocketID {
			get { return m_uiSocketId; }
		}

	}

}
