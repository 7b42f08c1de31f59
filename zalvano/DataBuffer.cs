/*
 * A byte buffer with a fixed logical capacity, backed by a MemoryStream. Data is appended at
 * m_uiPos, read back as a copied array, removed from the front by shifting the remainder down, and
 * the capacity can be changed. ConnectedSocket uses it for its receive, send and post queues.
 */
using System;
using System.IO;

namespace zalvano 
{

    /// <summary>
    /// データバッファクラス
    /// </summary>
    public class DataBuffer 
	{
        public DataBuffer(uint i_uiBufSize)
        {
            // m_uiBufSize is the limit the methods check; the MemoryStream capacity is only a
            // starting size.
            m_uiBufSize = i_uiBufSize;
            m_uiPos     = 0;
            m_Buf = new MemoryStream((int)i_uiBufSize);
        }

        /// <summary>
        /// バッファサイズを返す
        /// </summary>
        /// <returns>バッファサイズを返す</returns>
        public uint GetBufSize()
        {
            return m_uiBufSize;
        }

        /// <summary>
        /// 現在のポジションを返す
        /// </summary>
        /// <returns>現在のポジションを返す</returns>
        public uint GetPos()
        {
            return m_uiPos;
        }

        /// <summary>
        /// バッファの空きサイズを返す
        /// </summary>
        /// <returns>バッファの空きサイズを返す</returns>
        public uint Available()
        {
            
            // Free space is capacity minus stored bytes, e.g. 4096 - 4000 = 96.
            return m_uiBufSize - m_uiPos;
        }

        /// <summary>
        /// データをバッファに格納する
        /// </summary>
        /// <param name="pBytes">データのポインタ</param>
        /// <param name="i_uiSize">データのサイズ</param>
        /// <returns>戻り値
        ///  0:バッファサイズが足りないので全データコピーできない
        ///  >0:コピーできたデータサイズ
        /// </returns>
        public uint CopyBuf(byte[] pBytes, uint i_uiSize)
        {
            uint retSize = 0;

            // Data larger than the free space is rejected whole and 0 is returned.
            if (i_uiSize <= Available())
            {
                // Seeking to m_uiPos makes the write append after the stored data whatever the
                // stream's own position, which GetBuf and ClearBuf move.
                m_Buf.Seek(m_uiPos, SeekOrigin.Begin);
                m_Buf.Write(pBytes, 0, (int)i_uiSize);
                m_uiPos += i_uiSize;
                retSize = i_uiSize;
            }
            return retSize;
        }

        /// <summary>
        /// データを取得する
        /// 先頭データから順にi_uiIndexの位置から取得
        /// </summary>
        /// <param name="i_uiIndex">要求データの先頭位置</param>
        /// <returns>戻り値
        ///  要求データへの先頭のポインタ
        ///  NULL:不正な先頭位置
        /// </returns>
        public byte[] GetBuf(uint i_uiIndex)
        {
            // An index at or past the end, including any index on an empty buffer, returns null.
            if (i_uiIndex >= m_uiPos) { return null; }

            uint uiRet = m_uiPos - i_uiIndex;
            // Returns a new array holding bytes i_uiIndex through m_uiPos-1, so changing it does
            // not touch the buffer.
            byte[] retBytes = new byte[uiRet];
            m_Buf.Seek(i_uiIndex, SeekOrigin.Begin);
            m_Buf.Read(retBytes, 0, (int)uiRet);
            return retBytes;
        }

        /// <summary>
        /// データクリアする
        /// 引数のサイズ文のデータを削除する
        /// </summary>
        /// <param name="i_uiSize">クリア要求データサイズ</param>
        /// <returns></returns>
        public void ClearBuf(uint i_uiSize)
        {
            // Drops i_uiSize bytes from the front by moving the rest down: with 10 bytes stored
            // and 4 cleared, bytes 4..9 move to 0..5 and m_uiPos becomes 6.
            m_uiPos -= i_uiSize;

            byte[] tmpBuf = new byte[m_uiPos];
            m_Buf.Seek(i_uiSize, SeekOrigin.Begin);
            m_Buf.Read(tmpBuf, 0, (int)m_uiPos);
            m_Buf.Seek(0, SeekOrigin.Begin);
            m_Buf.Write(tmpBuf, 0, (int)m_uiPos);
        }

        /// <summary>
        /// バッファサイズを変更する
        /// </summary>
        /// <param name="i_uiSize">サイズ</param>
        /// <returns></returns>
        public void Resize(uint i_uiSize)
        {
            try
            {
                // Stored data is copied out before the old stream is disposed, then rewritten into
                // the new one.
                byte[] tmpBytes = new byte[m_uiPos];
                m_Buf.Seek(0, SeekOrigin.Begin);
                m_Buf.Read(tmpBytes, 0, (int)m_uiPos);
                m_Buf.Dispose();

                m_Buf = new MemoryStream((int)i_uiSize);

                // Shrinking below the stored amount keeps only the first i_uiSize bytes.
                if (i_uiSize < m_uiPos)
                {
                    m_uiPos = i_uiSize;
                }

                m_Buf.Write(tmpBytes, 0, (int)m_uiPos);
                m_uiBufSize = i_uiSize;
            } 
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
            }
        }
        private uint m_uiBufSize;
        private uint m_uiPos;
        MemoryStream m_Buf;
    }
}
