/*
 * Connects a process unit to a relay over one socket, and every packet starts with a fixed 22-byte
 * header. Setup opens the socket and sends a registration request. ProcMessage handles the reply
 * by storing the client id and calling KeyRequest, which sends the RSA modulus. The relay's answer
 * carries a common key that is RSA-decrypted into a Blowfish cipher and sets m_CryptFlag. From
 * then on Post encrypts outgoing messages, optionally LZ4-compressing them, and ProcMessage
 * reverses this for incoming ones before passing them to m_ProcessUnit. DeregisterSocket tells the
 * unit about the disconnect and resets the ids so Setup can register again.
 */
using System;
using BlowFishCS;
using System.Security.Cryptography;
using LZ4s;

namespace zalvano
{
	public class RelayConnector : SocketConnector
	{
		/// <summary>
		/// All-ones marks the not-yet-registered state, and IsEndSetup and Setup test against it.
		/// </summary>
		private static ulong INVALID_CLIENT_ID =  0xFFFFFFFFFFFFFFFF;

		public const int CONNECT_STATE_UNCONNECTED = 0;
		public const int CONNECT_STATE_CONNECTED = 1;
		public const int CONNECT_STATE_DISCONNECT = 2;
		public const int CONNECT_STATE_ERROR = 3;

		/// <summary>
		/// Receives every decoded inbound message. It must be set through SetProcessUnit before
		/// message packets arrive, because the message branches of ProcMessage call it directly.
		/// </summary>
		protected ProcessUnit m_ProcessUnit;
		protected uint m_uiSocketId;
		protected int m_iPort;
		protected string m_pAddress;
		protected Boolean m_bDirect;
		protected Boolean m_bCompress;
		protected ulong m_uiClientId;
		/// <summary>
		/// Unit id reported in disconnect notifications. It is the client id in non-direct mode, or
		/// the id taken from a new-unit notify packet.
		/// </summary>
		protected ulong m_SendPUUID;
		protected RSACryptoServiceProvider m_pRSA;
		/// <summary>
		/// Zero until the relay answers the key request. After that it holds the encrypt bit, plus
		/// the compress bit for the compressed variant. Post checks it to choose plain or encrypted
		/// framing.
		/// </summary>
		protected UInt32 m_CryptFlag;
		protected byte[] m_CryptCommonKey;
		private BlowFish m_Blowfish;

		/// <summary>
		/// If anything here throws, m_pRSA is left null. Post then returns ERROR, and KeyRequest
		/// and the key response do nothing.
		/// </summary>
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

		/// <summary>
		/// Builds a fixed RSA key with both public and private parts. The modulus can then be sent
		/// in KeyRequest, and the relay's encrypted common key can be decrypted in ProcMessage.
		/// </summary>
		private void InitializeCryptoRSA()
		{
			Logger.MLNLOG_DEBUG("CRYPTO");
			m_CryptFlag = 0;
			// Placeholder of 16 bytes until the relay's key arrives.
			m_CryptCommonKey = new byte[16];
			m_pRSA = new RSACryptoServiceProvider(1024);

			RSAParameters rsaParameter = new RSAParameters();
			byte[] exponent = new byte[]{0x01, 0x00, 0x01};
			rsaParameter.Exponent = exponent;
			rsaParameter.Modulus = new byte[]{
				0xA8, 0x24, 0x4F, 0xDE, 0x07, 0x4B, 0x45, 0xBD, 0xEA, 0xE8, 0x8E, 0x26, 0xE2, 0x6F, 0x2B, 0xEE,
				0x23, 0x56, 0x15, 0x9C, 0x21, 0x9E, 0xE7, 0xD6, 0x2C, 0x9B, 0x77, 0xE5, 0x0F, 0xF0, 0x02, 0xA1,
				0x90, 0x9E, 0x40, 0x27, 0x17, 0x97, 0x0F, 0xB7, 0x6D, 0x54, 0x2D, 0x6C, 0x19, 0x42, 0xB8, 0xA0,
				0xD2, 0xB3, 0xC0, 0x25, 0x20, 0x2D, 0x90, 0x2D, 0x1C, 0x3F, 0xA4, 0x3B, 0x61, 0x1D, 0x81, 0x35,
				0x3F, 0xD0, 0x80, 0xF1, 0x18, 0x58, 0x87, 0xB2, 0x49, 0x48, 0xFC, 0xF2, 0x9A, 0x67, 0x60, 0xA9,
				0xDC, 0x19, 0x42, 0xDC, 0xBD, 0x05, 0x7B, 0x98, 0x52, 0x9A, 0xA2, 0x6E, 0x8F, 0x94, 0x85, 0xBE,
				0x77, 0x93, 0x93, 0xD1, 0xC4, 0x6A, 0x00, 0xAC, 0x73, 0xF9, 0x91, 0x66, 0x34, 0xC0, 0x72, 0x82,
				0x3B, 0xC0, 0xB2, 0xD3, 0x8C, 0xC9, 0xB8, 0x68, 0x2F, 0x9B, 0x08, 0x02, 0x19, 0xB5, 0x24, 0x71
			};
			rsaParameter.D = new byte[]{
				0x09, 0xB6, 0x9F, 0x4E, 0x8A, 0x49, 0x54, 0xEC, 0x15, 0xC7, 0xFD, 0x7E, 0x4D, 0x92, 0x72, 0x8D,
				0x3D, 0x49, 0x59, 0xD2, 0x3D, 0x36, 0xFA, 0xD9, 0xAA, 0x96, 0x08, 0xA5, 0x18, 0xF8, 0x9A, 0x8E,
				0x4E, 0xD6, 0x75, 0x8A, 0x4C, 0x98, 0x93, 0x75, 0xDB, 0x41, 0x03, 0xA6, 0xBD, 0x06, 0xD7, 0xB7,
				0xA2, 0xB4, 0x73, 0xA3, 0x31, 0x6A, 0xB0, 0x6B, 0x8A, 0xB8, 0x3A, 0x7A, 0x9B, 0xAF, 0xA2, 0xA9,
				0x22, 0xD2, 0x11, 0x11, 0xD6, 0x74, 0xF3, 0xA7, 0x1D, 0xCA, 0xCA, 0x0A, 0xD2, 0xF2, 0x1B, 0x19,
				0x7B, 0xD4, 0xBD, 0x5A, 0xF4, 0xF1, 0x56, 0x7C, 0x6A, 0x10, 0x0C, 0xFA, 0x67, 0xC6, 0x8F, 0x5C,
				0xA7, 0xEE, 0x50, 0x1F, 0xD9, 0xCC, 0x8E, 0xA3, 0x06, 0xD0, 0x31, 0x74, 0xBA, 0x25, 0x14, 0xFC,
				0x12, 0x44, 0x41, 0x3E, 0x12, 0xE8, 0x90, 0x38, 0xFD, 0x16, 0xE2, 0x33, 0xE0, 0x55, 0x95, 0x89
			};
			rsaParameter.DP = new byte[]{
				0x89, 0x96, 0x5B, 0xB4, 0xC2, 0x5F, 0x40, 0x9A, 0xA9, 0x4A, 0xFB, 0xBE, 0xBB, 0x15, 0x82, 0xA7,
				0x1F, 0x32, 0x52, 0xF7, 0xB9, 0xCC, 0x2A, 0xCE, 0x01, 0x66, 0x0C, 0xC4, 0x67, 0xA2, 0x14, 0x39,
				0x1C, 0xE8, 0x91, 0x88, 0xF2, 0xA4, 0x3F, 0xA3, 0xD8, 0xDC, 0x50, 0x57, 0xF0, 0x97, 0x5C, 0x14,
				0xB8, 0x4E, 0xF7, 0xF9, 0xC6, 0xC5, 0x49, 0x66, 0x0F, 0x7C, 0x80, 0x02, 0x0D, 0xB4, 0xB2, 0x1B
			};
			rsaParameter.DQ = new byte[]{
				0x5A, 0x77, 0x17, 0x77, 0x6E, 0xF6, 0x06, 0x65, 0x07, 0xCB, 0x92, 0xDF, 0x84, 0xE9, 0xA9, 0x79,
				0x65, 0xDF, 0x42, 0x27, 0x55, 0xAC, 0xF7, 0xAF, 0x54, 0x79, 0x92, 0x9A, 0xB7, 0xAA, 0xE9, 0x48,
				0xE5, 0xF0, 0xD3, 0xFF, 0x9F, 0x11, 0xD1, 0x80, 0xAC, 0x03, 0x37, 0x1A, 0xA2, 0xB2, 0x81, 0x1E,
				0x61, 0x53, 0xF5, 0x36, 0x42, 0x36, 0x18, 0x01, 0x61, 0x36, 0x45, 0x6B, 0xEA, 0x99, 0x29, 0x1B
			};
			rsaParameter.InverseQ = new byte[]{
				0x7B, 0xCB, 0xBB, 0x10, 0x7C, 0x02, 0x7D, 0x91, 0xEC, 0x61, 0x8B, 0xDD, 0x96, 0x7C, 0x0F, 0xEA,
				0x52, 0xF8, 0x3C, 0xB7, 0xB2, 0x7D, 0x38, 0x6E, 0x4F, 0xFE, 0x1A, 0x1F, 0x73, 0x49, 0x1F, 0x90,
				0xDF, 0xA6, 0x26, 0x01, 0x43, 0xD7, 0x94, 0x77, 0xDF, 0x24, 0x92, 0x34, 0xCE, 0x6B, 0x1A, 0x84,
				0x9E, 0x15, 0x41, 0xBA, 0xF4, 0x92, 0xFE, 0xE5, 0x86, 0xCB, 0x52, 0xEA, 0x47, 0x13, 0x25, 0x9D
			};
			rsaParameter.P = new byte[]{
				0xDD, 0xEF, 0xC3, 0xAE, 0x9A, 0xF0, 0x8C, 0xCC, 0xBD, 0xCB, 0x44, 0x92, 0x32, 0xF9, 0xD7, 0xA3,
				0xEA, 0xDC, 0xFC, 0xA1, 0x1B, 0x50, 0x55, 0x8E, 0x11, 0x6D, 0xBE, 0x7F, 0x9F, 0x0E, 0x9F, 0x9F,
				0x53, 0x6A, 0x74, 0xF1, 0x26, 0x5C, 0x79, 0x5B, 0x35, 0x7D, 0x50, 0x5E, 0xAB, 0xBE, 0xFA, 0x90,
				0x14, 0x49, 0x78, 0x72, 0x5D, 0xCA, 0x20, 0xD2, 0xDC, 0x08, 0x16, 0x52, 0x43, 0x52, 0xDF, 0xF3
			};
			rsaParameter.Q = new byte[]{
				0xC1, 0xF2, 0xDE, 0x43, 0x77, 0xF1, 0x81, 0xB8, 0xAF, 0x33, 0x14, 0xE7, 0x4D, 0x43, 0xBE, 0x9A,
				0xA3, 0x53, 0x2F, 0x20, 0xD5, 0xC0, 0xD1, 0x43, 0xB1, 0x40, 0xF8, 0x52, 0xB1, 0x2A, 0xF1, 0xAB,
				0x6D, 0x87, 0x1A, 0xF1, 0xCC, 0x23, 0xF2, 0xB8, 0xDF, 0x0F, 0xE9, 0x9A, 0xF7, 0xE9, 0x52, 0x00,
				0x8A, 0x2A, 0x4F, 0xFE, 0xB8, 0xE5, 0x25, 0x11, 0xCA, 0x0C, 0x6E, 0xDC, 0xF8, 0x3A, 0xA7, 0x0B
			};
			m_pRSA.ImportParameters(rsaParameter);
		}

		/// <summary>
		/// True once a registration response has supplied a client id; DeregisterSocket makes it
		/// false again.
		/// </summary>
		public Boolean IsEndSetup()
		{
			if (m_uiClientId == INVALID_CLIENT_ID) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// False when no socket id is set, the socket is not found, or it is destroyed or
		/// disconnected.
		/// </summary>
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

		/// <summary>
		/// Does nothing while a client id is held, so repeated calls do not open a second socket;
		/// either way it returns OK. The crypto flag is cleared because a fresh key exchange
		/// follows the registration reply.
		/// </summary>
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
				// The registration body carries a zero global client id, and the reply's clientId
				// becomes m_uiClientId.
				packetRegConn.clientIdGlobal = 0;

				EndianStream pBody = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				packetRegConn.put(pBody);

				PACKET_HEADER ph;
				// Direct mode selects the ADDR_ variant of the request; ProcMessage accepts either
				// response type.
				ph.type = m_bDirect ? (uint)COMMID.ADDR_COMM_REQ : (uint)COMMID.NORMAL_COMM_REQ;
				ph.dadr = 0;
				ph.sadr = 0;
				// Size covers only the body; the receiver adds the 22-byte header, as ParseMessage
				// does.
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

		/// <summary>
		/// Records the new socket's id in m_uiSocketId, which every later send uses to look up the
		/// socket.
		/// </summary>
		public ConnectedSocket CreateSocket(string i_pAddress, int i_iPort)
			{
			ConnectedSocket pSocket = m_pSocketManager.CreateConnectedSocket(ConnectedSocket.DEFAULT_BUF_SIZE, ConnectedSocket.DEFAULT_BUF_SIZE);

			pSocket.Connect(i_pAddress, i_iPort);
			m_uiSocketId = pSocket.GetId();
			RegisterSocket(pSocket);

			Utility.ZALVANO_TRACE_LOG("RelayConnector::Create Socket " + m_uiSocketId.ToString());

			return pSocket;
		}

		/// <summary>
		/// The disconnect notice is built from m_uiClientId and m_SendPUUID before they are reset
		/// below, so the unit learns which client went away. Afterwards the ids return to their
		/// unset values, so IsEndSetup is false and Setup registers anew.
		/// </summary>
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

		/// <summary>
		/// Splits the byte stream into packets. Returns the buffer from i_uiOffset with o_uiSize
		/// set to header plus body, or null and 0 when a whole packet is not yet buffered. For
		/// example, with 30 bytes past the offset and a header size of 10, 32 bytes are needed, so
		/// it returns null and waits.
		/// </summary>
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

		/// <summary>
		/// Decodes one complete packet from ParseMessage and acts on its type. Any exception is
		/// caught and printed, including those thrown for unknown types or failed decryption. So
		/// the lock is always released and the result is OK.
		/// </summary>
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
				// Registration reply: stores the client id and immediately starts the key
				// exchange.
				case (uint)COMMID.NORMAL_COMM_RES:
				case (uint)COMMID.ADDR_COMM_RES: {
					PACKET_CLC_REGCONNECTION_RES packetReg = new PACKET_CLC_REGCONNECTION_RES();

					packetReg.get(buffer);
					m_uiClientId = packetReg.clientId;
					// In direct mode m_SendPUUID is left for a new-unit notify packet to set.
					if (!m_bDirect) {
						m_SendPUUID = m_uiClientId;
					}

					KeyRequest();
				}
					break;
				// Plain message: the outer header is followed by an inner header describing the
				// actual message, and the inner size gives the body length.
				case (uint)COMMID.NORMAL_MESSAGE:
				case (uint)COMMID.ADDR_MESSAGE: {
					PACKET_HEADER st_header = new PACKET_HEADER();
					st_header.get(buffer);
					
					// A new-unit notify only records the unit id to report and is not passed to
					// m_ProcessUnit.
					if (st_header.type == MessageFactory.MSGID_SYSTEM_NEW_PU_NOTIFY) {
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
				// Key response: the body of header.size bytes is the common key encrypted with
				// this side's RSA public key. It is decrypted with PKCS#1 v1.5 padding.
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
									// The response type, not m_bCompress, decides whether outgoing
									// messages may be compressed.
									m_CryptFlag = ((uint)COMMID.COMPRESS_CRYPTO_COMM_RES == header.type) ? ((uint)ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT|(uint)ZALVANO_CONST.ZALVANO_CRYPTO_COMPRESS) : (uint)ZALVANO_CONST.ZALVANO_CRYPTO_ENCRYPT;
									m_Blowfish = new BlowFish(m_CryptCommonKey);
								}
							}
						}
					}
				}
					break;
				// Wrapped message: the body is a UInt16 length followed by header.size - 2
				// encrypted bytes, matching what Post writes.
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
					// For example, a header.size of 50 gives 48 encrypted bytes, a multiple of the
					// 8-byte block as DecryptData requires.
					encBodyLength = (UInt16)(header.size - sizeof(UInt16));

					encryptedBody = new byte[encBodyLength];
					relayedPacket = new PACKET_HEADER();
					relayedBody = null;
					relayedData = null;

					byte[] unwrapped = buffer.readRest();
					buffer.addReadPos(encBodyLength);

					// DecryptData rejects lengths that are not a multiple of 8. That leaves
					// relayedData null and leads to the Decrypt Error below.
					if (DecryptData(unwrapped, encBodyLength, out encryptedBody)) {
						if((uint)COMMID.NORMAL_COMPRESS_MESSAGE == header.type ||
						   (uint) COMMID.ADDR_COMPRESS_MESSAGE == header.type) {
							const int MAX_DECOMPRESS_LENGTH = 65536 * 1; // per One unit
							int      uncompressedLength;

							relayedBody = new byte[MAX_DECOMPRESS_LENGTH];

							// Here rawBufLength is the compressed length Post wrote, so only those
							// bytes of the decrypted data are decoded. It is then replaced with
							// the uncompressed length for the stream below.
							uncompressedLength = LZ4Codec.Decode32(encryptedBody, 0, rawBufLength, relayedBody, 0, MAX_DECOMPRESS_LENGTH, false);
							if(uncompressedLength > 0) {
								relayedData = relayedBody;
								rawBufLength = (UInt16)uncompressedLength;
							} else {
								throw new Exception("Decompress Error");
							}
						} else {
							// Uncompressed: rawBufLength is the original length, so the stream
							// below ignores the padding bytes added before encryption.
							relayedData = encryptedBody;
						}								
					}

					if (relayedData == null) {
						throw new Exception("Decrypt Error");
					}

					// The decoded data holds an inner header and body, handled like the plain
					// message case.
					relayedBuf = new EndianStream(relayedData, rawBufLength, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
					relayedPacket.get(relayedBuf);
						
					if (relayedPacket.type == MessageFactory.MSGID_SYSTEM_NEW_PU_NOTIFY) {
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
				// Unwrapped message whose outer header itself describes the message.
				case (uint)COMMID.PLAIN_MESSAGE: {
					MessageMeta pMessageMeta = new MessageMeta(MessageFactory.MSGH_FROM_ZALVANO, header.type, header.dadr, header.sadr);
					byte[] pBodyBuf = pMessageMeta.GetDataBuffer(header.size);
					buffer.read(pBodyBuf, pMessageMeta.size());
					m_ProcessUnit.ReceiveMessage(pMessageMeta);
				}
					break;
				// Unknown types are logged, then thrown so the catch below prints them, and the
				// packet is dropped.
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

		/// <summary>
		/// Sends one message by wrapping its header and data in an outer packet. Returns ERROR when
		/// RSA setup failed or the socket is gone, and otherwise the result of PostMessage.
		/// </summary>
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
				pBody.write(i_pMeta.data(), i_pMeta.size());
			}

			PACKET_HEADER wrapper= new PACKET_HEADER();
			EndianStream wrapped = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);

			// Before the key exchange completes, messages go out unencrypted with a single outer
			// header.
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

					// Compressed data is used only when it is actually smaller; otherwise the raw
					// bytes are encrypted and wrapper.type stays 0.
					if (compressedLength > 0 &&	compressedLength < rawBufLength) {
						rawBufLength = (UInt16)compressedLength;
						rawBuf = encBufCompressed;
						wrapper.type = (uint)((m_bDirect) ? COMMID.ADDR_COMPRESS_MESSAGE : COMMID.NORMAL_COMPRESS_MESSAGE);
					}
				}

				Byte[] encryptedBody;
				// Blowfish works on 8-byte blocks, so the length is rounded up: 45 bytes become
				// 48.
				UInt32 encryptedLength = GetEncryptDataSize(rawBufLength);

				// The limit keeps encryptedLength + 2, written below as wrapper.size, within a
				// ushort.
				if (encryptedLength >= 65534) {
					String msg = String.Format("Failed to encrypt. size = 0x{0:X}, pkttype=0x{1:X}, dst=0x{2:X}, src=0x{3:X}", encryptedLength, i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
					Utility.ZALVANO_TRACE_LOG(msg);
					return CONNECTOR_RET_CODE.ERROR;	// サイズが16ビットに収まらない
				}

				if (!EncryptData(rawBuf, rawBufLength, out encryptedBody)) {
					String msg = String.Format("Failed to encrypt. pkttype=0x{0:X}, dst=0x{1:X}, src=0x{2:X}", i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
					Utility.ZALVANO_TRACE_LOG(msg);
				}

				// Type 0 means compression was off or did not help, so the uncompressed stream
				// type is used.
				if (wrapper.type == 0) {
					wrapper.type = (uint)(m_bDirect ? COMMID.ADDR_MESSAGE_STREAM : COMMID.NORMAL_MESSAGE_STREAM);
				}

				wrapper.dadr = 0;
				wrapper.sadr = 0;
				wrapper.size = (ushort)(encryptedLength + sizeof(UInt16));
				wrapper.put(wrapped);

				// This is the length before padding, and the compressed length when compressed.
				// The receiver uses it to strip the padding or to know how much to decompress.
				wrapped.put(rawBufLength);
				wrapped.write(encryptedBody, encryptedLength);
			}

			return PostMessage(pSocket, wrapped.getBuffer(), wrapped.size());
		}

		/// <summary>
		/// Only in direct mode: asks the relay for a process unit with a header-only packet whose
		/// source is this client id.
		/// </summary>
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

		/// <summary>
		/// Second step of the handshake, called from the registration reply. It sends the RSA
		/// modulus as the body, asking for the compressed variant when m_bCompress is set. Does
		/// nothing if the socket is gone or RSA setup failed.
		/// </summary>
		protected void KeyRequest()
		{
			ConnectedSocket pSocket =GetSocketFromId( m_uiSocketId );
			if ( pSocket == null )
			{
				Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
				return;
			}

			byte[] modulus;
			int modulusLength;
			if (m_pRSA == null) {
				return;
			}

			modulus = m_pRSA.ExportParameters(false).Modulus;
			modulusLength = modulus.Length;

			EndianStream pBody = new EndianStream( modulus,(uint)modulusLength, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);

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

		/// <summary>
		/// Rounds up to the next multiple of 8: 13 gives 16, 16 stays 16, and 0 stays 0.
		/// </summary>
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


		/// <summary>
		/// Decrypts in CBC mode with a new zero-filled 8-byte IV. Lengths that are not a multiple
		/// of 8 return false with null output.
		/// </summary>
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

		/// <summary>
		/// Returns false with null output for zero length; otherwise CBC-encrypts with m_Blowfish,
		/// which exists only after the key response.
		/// </summary>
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

		/// <summary>
		/// Unit id reported on disconnect; see m_SendPUUID.
		/// </summary>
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
