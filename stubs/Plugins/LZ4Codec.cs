// LZ4s プラグインの代替品: 生の LZ4 ブロックを K4os.Compression.LZ4 に任せる。
// Replacement for the LZ4s plug-in: raw LZ4 blocks, handed on to K4os.Compression.LZ4.
namespace LZ4s
{
    public static class LZ4Codec
    {
        public static int MaximumOutputLength(int inputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);
        }

        // 圧縮後の長さを返す
        public static int Encode32(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        }

        // 展開後の長さを返す。不正な入力では正の値を返さない
        public static int Decode32(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
        {
            int length = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
            return (knownOutputLength && length != outputLength) ? -1 : length;
        }
    }
}
