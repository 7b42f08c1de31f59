/*
 * Holds a routed message's type, id, destination and source addresses along with an owned byte
 * payload. Defines fixed-layout packet structs that write or read their fields through an
 * EndianStream, in that stream's byte order. The payload setters allocate a fresh array each time,
 * and Copy duplicates the payload, so a copy never shares bytes with its source. Each struct's
 * wire layout is set purely by the order of its put and get calls.
 */
using System;

namespace zalvano
{
    public class MessageMeta
    {
        public enum MSGMETA_RET_CODE {
            MSGMETA_RET_ERROR = -1,  // unhandled message type
            MSGMETA_RET_NOT_PROCESSED = -2, // failed process message
            MSGMETA_RET_SENDAGAIN = -3, // sendmessage again for synch frame
            MSGMETA_RET_SUCCEEDED = 0, // succeeded
        }

        public UInt32 type; // message type
        public UInt32 id; // message  id

        public UInt64 dadr; // dest adr
        public UInt64 sadr; // source adr

        // payload
        protected UInt32 m_uiSize;
        /// <summary>
        /// Payload bytes; m_uiSize holds their count and stays 0 while this is null.
        /// </summary>
        protected byte[] m_pData;

        public MessageMeta()
        {
            type = 0;
            id = 0;
            dadr = 0;
            sadr = 0;

            m_uiSize = 0;
            m_pData = null;
        }
        public MessageMeta(UInt32 ui_type, UInt32 ui_id, UInt64 ui_dadr, UInt64 ui_sadr)
        {
            type = ui_type;
            id = ui_id;
            dadr = ui_dadr;
            sadr = ui_sadr;

            m_uiSize = 0;
            m_pData = null;
        }

        public virtual UInt32 size() { return m_uiSize; }
        public virtual byte[] data() { return m_pData; }

        /// <summary>
        /// Replaces the payload with a new zero-filled array of i_uiSize bytes and returns it so
        /// the caller can fill it in place.
        /// </summary>
        public virtual byte[] GetDataBuffer(UInt32 i_uiSize)
        {
            m_pData = new byte[i_uiSize];
            m_uiSize = i_uiSize;

            return m_pData;
        }
        /// <summary>
        /// Copies the first i_uiSize bytes of i_pData into a new array; Array.Copy throws if
        /// i_pData is shorter than that.
        /// </summary>
        public virtual void SetData(UInt32 i_uiSize, byte[] i_pData)
        {
            this.m_pData = new byte[i_uiSize];
            this.m_uiSize = i_uiSize;

            Array.Copy(i_pData, this.m_pData, this.m_uiSize);
        }

        /// <summary>
        /// Returns a plain MessageMeta with the same header and its own copy of the payload, so the
        /// original can be changed or reused after the copy is queued.
        /// </summary>
        public virtual MessageMeta Copy()
        {
            MessageMeta ret = new MessageMeta();
            {
                ret.type = this.type;
                ret.id = this.id;
                ret.dadr = this.dadr;
                ret.sadr = this.sadr;

                ret.m_uiSize = 0;
                ret.m_pData = null;
            }

            if (this.m_pData != null)
            {
                ret.m_uiSize = this.m_uiSize;
                ret.m_pData = new byte[this.m_uiSize];
                this.m_pData.CopyTo(ret.m_pData, 0);
            }

            return ret;
        }
    }

    #region packets
    public struct PACKET_HEADER {
        public UInt32 type;
        public UInt64 dadr;
        public UInt64 sadr;
        public UInt16 size;

        /// <summary>
        /// Writes 22 bytes: type (4), dadr (8), sadr (8), then size (2). get reads them back in the
        /// same order.
        /// </summary>
        public void put( EndianStream es ) {
            es.put( type );
            es.put( dadr );
            es.put( sadr );
            es.put( size );
        }

        public void get( EndianStream es ) {
            es.get( out type );
            es.get( out dadr );
            es.get( out sadr );
            es.get( out size );
        }
    };

    public struct PACKET_PNW_GPUINFO {
        public UInt64 gpuId;
        public UInt32 connId;

        /// <summary>
        /// Reads 12 bytes: an 8-byte id, then a 4-byte connection id.
        /// </summary>
        public void get(EndianStream es) {
            es.get(out gpuId);
            es.get(out connId);
        }
    };

    public struct PACKET_PNW_PUID
    {
        public UInt64 puUniqueId;
        public UInt32 connId;
        public byte attr;
        public byte catHigh;
        public byte catMiddle;
        public byte catLow;

        /// <summary>
        /// Reads 16 bytes: an 8-byte id, a 4-byte connection id, then four single bytes that no
        /// byte order affects.
        /// </summary>
        public void get(EndianStream es) {
            es.get(out puUniqueId);
            es.get(out connId);
            es.get(out attr);
            es.get(out catHigh);
            es.get(out catMiddle);
            es.get(out catLow);
        }
    };

    public struct PACKET_CLC_REGCONNECTION_REQ
    {
        public UInt64 clientIdGlobal;

		public void put(EndianStream es) {
			es.put (clientIdGlobal);
		}
    };

    public struct PACKET_CLC_REGCONNECTION_RES
    {
        public UInt64 clientId;

		public void get(EndianStream es) {
			es.get (out clientId);
		}
    };

    public struct PACKET_CLC_CONDISCONNECTED
    {
        public UInt64 clientId;

		public void put(EndianStream es) {
			es.put (clientId);
		}

        public void get(EndianStream es) {
            es.get(out clientId);
        }
    };
    #endregion // packets
}; // namespace zalvano
