/*
 * Serializes primitive values and strings into a growable in-memory byte buffer in a chosen byte
 * order, whatever the host's order is. Each put converts a value with BitConverter, reverses its
 * bytes when the stream order differs from the host order, and appends them at the write cursor.
 * Each get reads at a separate read cursor and reverses the bytes back. Both cursors start at 0,
 * move only forward and are clamped to the buffer length. All raw buffer access goes through
 * delegate fields that the constructors bind to MemoryStream-backed methods.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace zalvano
{
    public class EndianStream
    {
        #region endian

        public enum STREAM_ENDIAN
        {
            STREAM_ENDIAN_LITTLE,
            STREAM_ENDIAN_BIG,
        };

        #endregion // endian

        /// <summary>
        /// Creates an empty stream. The host order is read once from BitConverter.IsLittleEndian,
        /// and the delegates must be bound before any read or write because every buffer access
        /// goes through them.
        /// </summary>
        public EndianStream(STREAM_ENDIAN i_Endian = STREAM_ENDIAN.STREAM_ENDIAN_LITTLE)
        {
            m_NativeEndian = BitConverter.IsLittleEndian ? STREAM_ENDIAN.STREAM_ENDIAN_LITTLE : STREAM_ENDIAN.STREAM_ENDIAN_BIG;
            m_Endian = i_Endian;

            m_pfunc_size = new sizeDelegate(__size_b);
            m_pfunc_read = new readDelegate(__read_b);
            m_pfunc_read_s = new readDelegate_s(__read_s_b);
            m_pfunc_write = new writeDelegate(__write_b);
            m_pfunc_write_s = new writeDelegate_s(__write_s_b);
            m_pfunc_search_word = new searchDelegate(__search_word_b);

            m_vBuffer = new MemoryStream();
        }
        /// <summary>
        /// Copies iSize bytes of byteBuf in as they are: they are already in the stream's order, and
        /// each value is swapped as it is read. The write cursor ends at iSize and the read cursor
        /// stays at 0.
        /// </summary>
        public EndianStream(byte[] byteBuf, UInt32 iSize, STREAM_ENDIAN i_Endian = STREAM_ENDIAN.STREAM_ENDIAN_LITTLE)
        {
            m_NativeEndian = BitConverter.IsLittleEndian ? STREAM_ENDIAN.STREAM_ENDIAN_LITTLE : STREAM_ENDIAN.STREAM_ENDIAN_BIG;
            m_Endian = i_Endian;

            m_pfunc_size = new sizeDelegate(__size_b);
            m_pfunc_read = new readDelegate(__read_b);
            m_pfunc_read_s = new readDelegate_s(__read_s_b);
            m_pfunc_write = new writeDelegate(__write_b);
            m_pfunc_write_s = new writeDelegate_s(__write_s_b);
            m_pfunc_search_word = new searchDelegate(__search_word_b);

            m_vBuffer = new MemoryStream();

            _write_solid(byteBuf, iSize);
        }

        /// <summary>
        /// When this is true, bytes pass through unchanged; otherwise every typed value's bytes are
        /// reversed on both put and get.
        /// </summary>
        public bool isNative()
        {
            return (m_Endian == m_NativeEndian);
        }
        public UInt32 size()
        {
            return m_pfunc_size();
        }
        /// <summary>
        /// Returns the MemoryStream's underlying array, which can be longer than size(); only its
        /// first size() bytes hold data.
        /// </summary>
        public byte[] getBuffer()
        {
            return m_vBuffer.GetBuffer();
        }

        public void put(SByte val)
        {
            _put(new byte[] { (byte)val }, sizeof(sbyte));
        }
        public void put(Int16 val)
        {
            _put(BitConverter.GetBytes(val), sizeof(Int16));
        }
        public void put(Int32 val)
        {
            _put(BitConverter.GetBytes(val), sizeof(Int32));
        }
        public void put(byte val)
        {
            _put(new byte[] { val }, sizeof(byte));
        }
        public void put(UInt16 val)
        {
            _put(BitConverter.GetBytes(val), sizeof(UInt16));
        }
        public void put(UInt32 val)
        {
            _put(BitConverter.GetBytes(val), sizeof(UInt32));
        }
        public void put(UInt64 val)
        {
            _put(BitConverter.GetBytes(val), sizeof(UInt64));
        }
        public void put(float val)
        {
            _put(BitConverter.GetBytes(val), sizeof(float));
        }

        /// <summary>
        /// Example: put((UInt16)0x1234) on a little-endian host with a big-endian stream gets
        /// {0x34, 0x12} from BitConverter, reverses it to {0x12, 0x34} and appends those two bytes.
        /// </summary>
        private void _put(byte[] p, UInt32 type_size)
        {
            if (isNative())
            {
                _write_solid(p, type_size);
            }
            else
            {
                _write_solid((p.Reverse<byte>()).ToArray<byte>(), type_size);
            }
        }

        /// <summary>
        /// The whole of p is reversed before its first type_size bytes are written, so if p is
        /// longer than type_size, the bytes written are its last type_size bytes in reverse.
        /// </summary>
        public void write(byte[] p, UInt32 type_size)
        {
            if (isNative())
            {
                _write_solid(p, type_size);
            }
            else
            {
                _write_solid((p.Reverse<byte>()).ToArray<byte>(), type_size);
            }
        }

        public void get(out sbyte val)
        {
            byte[] p = new byte[sizeof(sbyte)];
            _get(p, sizeof(sbyte)); 
            val = (sbyte)p[0];
        }
        public void get(out Int16 val)
        {
            byte[] p = new byte[sizeof(Int16)];
            _get(p, sizeof(Int16)); val = BitConverter.ToInt16(p, 0);
        }
        public void get(out Int32 val)
        {
            byte[] p = new byte[sizeof(Int32)];
            _get(p, sizeof(Int32)); val = BitConverter.ToInt32(p, 0);
        }
        public void get(out Int64 val)
        {
            byte[] p = new byte[sizeof(Int64)];
            _get(p, sizeof(Int64)); val = BitConverter.ToInt64(p, 0);
        }
        public void get(out byte val)
        {
            byte[] p = new byte[sizeof(byte)];
            _get(p, sizeof(byte)); val = p[0];
        }
        public void get(out UInt16 val)
        {
            byte[] p = new byte[sizeof(UInt16)];
            _get(p, sizeof(UInt16)); val = BitConverter.ToUInt16(p, 0);
        }
        public void get(out UInt32 val)
        {
            byte[] p = new byte[sizeof(UInt32)];
            _get(p, sizeof(UInt32)); val = BitConverter.ToUInt32(p, 0);
        }
        public void get(out UInt64 val)
        {
            byte[] p = new byte[sizeof(UInt64)];
            _get(p, sizeof(UInt64)); val = BitConverter.ToUInt64(p, 0);
        }
        public void get(out Single val)
        {
            byte[] p = new byte[sizeof(Single)];
            _get(p, sizeof(Single)); val = BitConverter.ToSingle(p, 0);
        }

        /// <summary>
        /// Advances the read cursor by the count actually read, then reverses the whole array if
        /// the stream is not native. At the end nothing is copied, so the fresh array stays zero
        /// and the value is 0. On a short read, for example 2 of 4 bytes left, the two bytes land
        /// at the front before any reversal.
        /// </summary>
        private void _get(byte[] p, UInt32 type_size)
        {
            if (isNative())
            {
                _read_solid(p, type_size);
            }
            else
            {
                _read_solid(p, type_size);
                Array.Reverse(p);
            }
        }
        /// <summary>
        /// Reads a zero-terminated UTF-8 string from the read cursor; if no terminator is found,
        /// the string runs to the end. Example: 'a','b',0 at cursor 5 gives loc 7, the string "ab"
        /// and a new cursor of 8. An immediate zero yields "" and only skips the zero.
        /// </summary>
        public void get(out String str)
        {
            byte[] p = new byte[sizeof(byte)];
            p[0] = 0;

            str = "";

            if (_posr() < this.size())
            {
                UInt32 loc = _search_word(p, sizeof(byte), 0);

                if (loc == UInt32.MaxValue)
                {
                    loc = size();
                }

                if (_posr() < loc)
                {
                    Encoding encoding = Encoding.GetEncoding("utf-8");
                    byte[] pBuff = new byte[loc - _posr()];
                    // The raw read does not move the cursor, so _posr() still gives the string's
                    // start here and in the decode below.
                    m_pfunc_read_s(pBuff, loc - _posr());

                    str = encoding.GetString(pBuff, 0, (int)(loc - _posr()));
                }

                // Skips the terminator. With no terminator, loc + 1 exceeds size() and the clamp
                // leaves the cursor at the end.
                _seekr(loc + 1);
            }
        }

        /// <summary>
        /// Reads an Int32 byte count followed by that many UTF-8 bytes with no terminator, and
        /// returns the count actually used. The count is clamped to 0..remaining bytes: a prefix of
        /// 10 with 4 bytes left reads 4, and a negative prefix gives "". At the end of the buffer,
        /// 0 is returned and nothing is read.
        /// </summary>
        public int getNoNull(out String str)
        {
            byte[] p = new byte[sizeof(byte)];
            p[0] = 0;
            int ret = 0;
            str = "";

            if (_posr() < this.size())
            {
                get(out ret);

                UInt32 remain = this.size() - _posr();
                if (ret < 0)
                {
                    ret = 0;
                }
                else if ((UInt32)ret > remain)
                {
                    ret = (int)remain;
                }

                Encoding encoding = Encoding.GetEncoding("utf-8");
                byte[] pBuff = new byte[ret + 1];
                m_pfunc_read_s(pBuff, (uint)ret);

                pBuff[ret] = 0;

                str = encoding.GetString(pBuff, 0, ret);

                // Needed because the raw read left the cursor just after the length prefix.
                _seekr((uint)(_posr() + ret));
            }

            return ret;
        }

        public void read(byte[] p, UInt32 type_size)
        {
            if (isNative())
            {
                _read_solid(p, type_size);
            }
            else
            {
                _read_solid(p, type_size);
                Array.Reverse(p);
            }
        }

        /// <summary>
        /// Returns every byte from the read cursor to the end and moves the cursor to the end, or
        /// returns null when nothing remains. In a non-native stream the block is reversed as one
        /// unit, not value by value.
        /// </summary>
        public byte[] readRest()
        {
            UInt32 pos = this.m_uiReadPos;
            UInt32 size = this.size() - pos;

            if ( 0 == size )
            {
                return null;
            }

            byte[] p = new byte[size];

            if (isNative())
            {
                _read_solid(p, size);
            }
            else
            {
                _read_solid(p, size);
                Array.Reverse(p);
            }

            return p;
        }

        /// <summary>
        /// The move is clamped to size(), so skipping past the end leaves the cursor at the end.
        /// </summary>
        public void addReadPos(UInt32 add)
        {
            this._seekr(m_uiReadPos + add);
        }
        /// <summary>
        /// Appends the first size() bytes of rEs verbatim, with no swapping, so those bytes keep
        /// the order rEs wrote them in.
        /// </summary>
        public void combine(EndianStream rEs)
        {
            _write_solid(rEs.getBuffer(), rEs.size());
        }

        #region private

        private delegate byte readDelegate();
        private delegate UInt32 readDelegate_s(byte[] p, UInt32 s);
        private delegate UInt32 searchDelegate(byte[] p, UInt32 s, UInt32 m);
        private delegate UInt32 sizeDelegate();
        private delegate void writeDelegate(byte c);
        private delegate UInt32 writeDelegate_s(byte[] p, UInt32 s);

        private UInt32 __size_b() { return (UInt32)m_vBuffer.Length; }

        private byte __read_b()
        {
            byte[] p = new byte[sizeof(byte)];
            __read_s_b(p, sizeof(byte));
            return p[0];
        }

        /// <summary>
        /// Copies up to s bytes from the read cursor into p and returns the count without moving
        /// the cursor. It returns 0 at the end, and also when the stream throws, after printing the
        /// exception type to the console.
        /// </summary>
        private UInt32 __read_s_b(byte[] p, UInt32 s)
        {
            if (s == 0) return 0;

            UInt32 read_size = 0;

            if (m_uiReadPos < (UInt32)m_vBuffer.Length)
            {
                read_size = Math.Min(s, (UInt32)m_vBuffer.Length - m_uiReadPos);
                try
                {
                    // The search also moves the MemoryStream's own position, so the stream is
                    // sought back to the read cursor before every read.
                    m_vBuffer.Seek(m_uiReadPos, System.IO.SeekOrigin.Begin);
                    m_vBuffer.Read(p, 0x00, (int)read_size);
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e.GetType().FullName + ": in __read_s_b");
                    return 0;
                }
            }

            return read_size;
        }

        private void __write_b(byte c)
        {
            byte[] p = new byte[sizeof(byte)];
            p[0] = c;
            __write_s_b(p, sizeof(byte));
            return;
        }

        /// <summary>
        /// Writes at the write cursor, extending the MemoryStream as needed, and leaves the cursor
        /// to _write_solid. On an exception it returns 0, so the cursor does not advance.
        /// </summary>
        private UInt32 __write_s_b(byte[] p, UInt32 s)
        {
            if (s == 0) return 0;
            try
            {
                m_vBuffer.Seek(m_uiWritePos, System.IO.SeekOrigin.Begin);
                m_vBuffer.Write(p, 0, (int)s);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.GetType().FullName + ": in __write_s_b");
                return 0;
            }

            return s;
        }
        /// <summary>
        /// The write cursor advances only by what was written, so it stays equal to the buffer
        /// length and every write appends.
        /// </summary>
        private void _write_solid(byte[] p, UInt32 s)
        {
            UInt32 write_size = m_pfunc_write_s(p, s);
            if (write_size > 0)
            {
                _seekw(m_uiWritePos + write_size);
            }
        }
        private UInt32 _read_solid(byte[] p, UInt32 s)
        {
            UInt32 read_size = m_pfunc_read_s(p, s);
            _seekr(m_uiReadPos + read_size);
            return read_size;
        }

        /// <summary>
        /// Scans from the read cursor in steps of s for the first s-byte block equal to p and
        /// returns its absolute offset. It returns UInt32.MaxValue if nothing matches or if s is 0.
        /// m limits how many bytes past the cursor are scanned; 0 means scan to the end. Only the
        /// MemoryStream position moves, not the read cursor. Example: with s = 1 and a zero at
        /// offset 7, a search from cursor 5 returns 7.
        /// </summary>
        private UInt32 __search_word_b(byte[] p, UInt32 s, UInt32 m)
        {
            if (s == 0)
            {
                return UInt32.MaxValue;
            }

            UInt32 ret = m_uiReadPos;
            UInt32 loop = ((m == 0) ? (UInt32)m_vBuffer.Length : (ret + m));

            if (loop > m_vBuffer.Length)
            {
                loop = (UInt32)m_vBuffer.Length;
            }

            m_vBuffer.Seek(m_uiReadPos, System.IO.SeekOrigin.Begin);
            byte[] stp = new byte[s];
            bool found = false;

            for (UInt32 i = ret; i < loop; i += s)
            {
                m_vBuffer.Read(stp, 0x00, (int)s);
                bool match = true;
                for (UInt32 o = 0; o < s; o++)
                {
                    if (stp[o] != p[o])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    found = true;
                    ret = i;
                    break;
                }
            }

            if (found)
            {
                return ret;
            }

            return UInt32.MaxValue;
        }
        private UInt32 _search_word(byte[] p, UInt32 s, UInt32 m = 0)
        {
            return m_pfunc_search_word(p, s, m);
        }
        private UInt32 _posr() { return m_uiReadPos; }
        private void _seekr(UInt32 n) { m_uiReadPos = Math.Min(size(), n); }
        private void _seekw(UInt32 n) { m_uiWritePos = Math.Min(size(), n); }

        #endregion // private

        #region attribute

        private MemoryStream m_vBuffer;

        private sizeDelegate m_pfunc_size;
        private readDelegate m_pfunc_read;
        private readDelegate_s m_pfunc_read_s;
        private writeDelegate m_pfunc_write;
        private writeDelegate_s m_pfunc_write_s;
        private searchDelegate m_pfunc_search_word;

        /// <summary>
        /// Kept separate from the write cursor so data can be read back while more is appended.
        /// </summary>
        private UInt32 m_uiReadPos;
        private UInt32 m_uiWritePos;

        private STREAM_ENDIAN m_Endian;
        private STREAM_ENDIAN m_NativeEndian;
        #endregion // attribute
    }
}
