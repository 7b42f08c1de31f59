// BlowFishCS プラグインの代替品: Blowfish CBC を BouncyCastle の BlowfishEngine に任せる。
// Replacement for the BlowFishCS plug-in: Blowfish in CBC mode, handed on to BouncyCastle.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowFishCS
{
    public class BlowFish
    {
        private const int BLOCK_SIZE = 8;

        private byte[] m_Key;

        public byte[] IV { get; set; }

        public BlowFish(byte[] key)
        {
            m_Key = key;
            IV = new byte[BLOCK_SIZE];
        }

        public void SetRandomIV()
        {
            IV = RandomNumberGenerator.GetBytes(BLOCK_SIZE);
        }

        public byte[] Encrypt_CBC(byte[] data)
        {
            return Crypt_CBC(true, data);
        }

        public byte[] Decrypt_CBC(byte[] data)
        {
            return Crypt_CBC(false, data);
        }

        // 入力はブロック長(8バイト)単位まで0で埋める
        private byte[] Crypt_CBC(bool bEncrypt, byte[] data)
        {
            CbcBlockCipher cipher = new CbcBlockCipher(new BlowfishEngine());
            cipher.Init(bEncrypt, new ParametersWithIV(new KeyParameter(m_Key), IV));

            byte[] result = new byte[(data.Length + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE];
            Array.Copy(data, result, data.Length);
            for (int offset = 0; offset < result.Length; offset += BLOCK_SIZE)
            {
                cipher.ProcessBlock(result, offset, result, offset);
            }
            return result;
        }
    }
}
