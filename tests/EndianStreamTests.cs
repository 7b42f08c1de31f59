/*
 * Covers EndianStream serialization and cRPC_ID's string framing. Values put into a stream are
 * read back by get from the start of the same stream, in either byte order. The wire layout is
 * checked byte by byte for both orders. The remaining cases: strings stop at a NUL or at the end
 * of the data, a length-prefixed string is clamped to the bytes left, and combine appends another
 * stream's bytes after the existing ones.
 */
using System;
using System.Linq;
using System.Text;
using zalvano;
using zalvano.RPCIDsPU;
using Xunit;

public class EndianStreamTests
{
    /// <summary>
    /// Trims getBuffer to the size() bytes written.
    /// </summary>
    private static byte[] Bytes(EndianStream es)
    {
        return es.getBuffer().Take((int)es.size()).ToArray();
    }

    [Theory]
    [InlineData(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE)]
    [InlineData(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_BIG)]
    public void ScalarsRoundTrip(EndianStream.STREAM_ENDIAN endian)
    {
        EndianStream es = new EndianStream(endian);
        es.put((sbyte)-5);
        es.put((Int16)(-1234));
        es.put((Int32)(-123456789));
        es.put((byte)0xAB);
        es.put((UInt16)0xBEEF);
        es.put((UInt32)0xDEADBEEF);
        es.put((UInt64)0x0123456789ABCDEF);
        es.put(1.5f);

        sbyte o_sb; Int16 o_s; Int32 o_i; byte o_b; UInt16 o_us; UInt32 o_ui; UInt64 o_ul; float o_f;
        es.get(out o_sb); es.get(out o_s); es.get(out o_i); es.get(out o_b);
        es.get(out o_us); es.get(out o_ui); es.get(out o_ul); es.get(out o_f);

        Assert.Equal((sbyte)-5, o_sb);
        Assert.Equal((Int16)(-1234), o_s);
        Assert.Equal(-123456789, o_i);
        Assert.Equal((byte)0xAB, o_b);
        Assert.Equal((UInt16)0xBEEF, o_us);
        Assert.Equal(0xDEADBEEF, o_ui);
        Assert.Equal(0x0123456789ABCDEFUL, o_ul);
        Assert.Equal(1.5f, o_f);
        // Once every value has been read back, readRest gives null.
        Assert.Null(es.readRest());
    }

    [Fact]
    public void ByteOrderOnTheWire()
    {
        EndianStream big = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_BIG);
        big.put((UInt32)0x01020304);
        EndianStream little = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
        little.put((UInt32)0x01020304);

        // 0x01020304 is written 01 02 03 04 in big-endian order and 04 03 02 01 in little-endian
        // order.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Bytes(big));
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, Bytes(little));

        // 受信したビッグエンディアンのバイト列から読み戻す
        big.put((UInt16)0x0506);
        // The received stream is built from all 6 bytes written to big, the UInt32 followed by the
        // UInt16 appended after it.
        EndianStream received = new EndianStream(Bytes(big), big.size(), EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_BIG);
        UInt32 first; UInt16 second;
        received.get(out first);
        received.get(out second);
        Assert.Equal(0x01020304u, first);
        Assert.Equal(0x0506, second);
    }

    [Fact]
    public void GetStringStopsAtTerminatorOrEnd()
    {
        // The first get stops at the NUL and consumes it, the second reads "de" up to the end, and
        // a get at the end gives "".
        byte[] data = Encoding.UTF8.GetBytes("abc\0de");
        EndianStream es = new EndianStream(data, (uint)data.Length);

        string first, second, third;
        es.get(out first);
        es.get(out second);
        es.get(out third);

        Assert.Equal("abc", first);
        Assert.Equal("de", second);
        Assert.Equal("", third);
    }

    [Fact]
    public void GetNoNullClampsToRemainingBytes()
    {
        EndianStream es = new EndianStream();
        // The Int32 prefix claims 10 bytes, but only 4 follow, so getNoNull returns 4 and "abcd"
        // and leaves nothing to read.
        es.put((Int32)10);
        es.write(Encoding.UTF8.GetBytes("abcd"), 4);

        string str;
        Assert.Equal(4, es.getNoNull(out str));
        Assert.Equal("abcd", str);
        Assert.Null(es.readRest());
    }

    [Fact]
    public void ReadRestAndCombine()
    {
        EndianStream head = new EndianStream();
        head.put((UInt16)7);
        EndianStream body = new EndianStream(new byte[] { 1, 2, 3 }, 3);
        // combine appends the 3 body bytes after the 2-byte UInt16; readRest returns them once and
        // then null.
        head.combine(body);

        UInt16 value;
        head.get(out value);
        Assert.Equal(7, value);
        Assert.Equal(new byte[] { 1, 2, 3 }, head.readRest());
        Assert.Null(head.readRest());
    }

    [Fact]
    public void RpcStringRoundTrip()
    {
        EndianStream es = new EndianStream();
        byte[] text = Encoding.UTF8.GetBytes("こんにちは");
        // "こんにちは" has 5 characters but 15 UTF-8 bytes, so the call returns 4 + 15 = 19, and the
        // length read back is 15.
        Assert.Equal(4 + (uint)text.Length, cRPC_ID.SetStringToStream("こんにちは", es, (uint)text.Length));

        string str;
        uint length;
        cRPC_ID.GetStringFromStream(out str, es, out length);
        Assert.Equal("こんにちは", str);
        Assert.Equal((uint)text.Length, length);
    }
}
