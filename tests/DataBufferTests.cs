/*
 * Checks DataBuffer's fixed-capacity byte store: a copy that does not fit is refused whole,
 * ClearBuf drops bytes from the front and moves the rest down, and Resize grows or truncates while
 * keeping the data. SocketManagerTests checks that a second Initialize fails until Destroy is
 * called.
 */
using zalvano;
using Xunit;

public class DataBufferTests
{
    [Fact]
    public void CopyBufRefusesPastFreeSize()
    {
        DataBuffer buf = new DataBuffer(4);
        Assert.Equal(3u, buf.CopyBuf(new byte[] { 1, 2, 3 }, 3));
        // Only 1 of the 4 bytes is free, so the 2-byte copy returns 0 and writes nothing, not even
        // a partial copy.
        Assert.Equal(0u, buf.CopyBuf(new byte[] { 4, 5 }, 2));
        Assert.Equal(new byte[] { 1, 2, 3 }, buf.GetBuf(0));
    }

    [Fact]
    public void ClearBufKeepsTheRest()
    {
        DataBuffer buf = new DataBuffer(8);
        buf.CopyBuf(new byte[] { 1, 2, 3, 4, 5 }, 5);
        // Clearing 2 of 5 bytes leaves pos at 3 with 3, 4, 5 at the start; GetBuf at index 3,
        // equal to pos, gives null.
        buf.ClearBuf(2);

        Assert.Equal(3u, buf.GetPos());
        Assert.Equal(new byte[] { 3, 4, 5 }, buf.GetBuf(0));
        Assert.Null(buf.GetBuf(3));
    }

    [Fact]
    public void ResizeKeepsDataAndTruncates()
    {
        DataBuffer buf = new DataBuffer(2);
        buf.CopyBuf(new byte[] { 1, 2 }, 2);
        buf.Resize(4);
        Assert.Equal(2u, buf.CopyBuf(new byte[] { 3, 4 }, 2));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, buf.GetBuf(0));

        // Shrinking from 4 to 3 drops the last byte and leaves no free space.
        buf.Resize(3);
        Assert.Equal(new byte[] { 1, 2, 3 }, buf.GetBuf(0));
        Assert.Equal(0u, buf.Available());
    }
}

public class SocketManagerTests
{
    [Fact]
    public void SecondInitializeIsError()
    {
        SocketManager manager = new SocketManager();
        Assert.Equal(SocketManager.SOCKETMANAGER_RET_CODE.OK, manager.Initialize());
        Assert.Equal(SocketManager.SOCKETMANAGER_RET_CODE.ERROR, manager.Initialize());
        manager.Destroy();
        Assert.Equal(SocketManager.SOCKETMANAGER_RET_CODE.OK, manager.Initialize());
    }
}
