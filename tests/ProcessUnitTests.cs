/*
 * Drives ProcessUnit through ProcessUnitBank with a unit that records each message id it handles
 * and returns a result code set per id. A unit created by the bank starts READY and turns RUNNING
 * on the first Update. A message received between updates is handled by the second Update after
 * it, not the next one. STACK_DELAY requeues a message behind those already waiting; ABORT keeps
 * it at the head and ends the pass; ABORT_DROP ends the pass and discards it. A terminated unit
 * becomes FINISHED on one Update and leaves the bank on the next.
 */
using System.Collections.Generic;
using zalvano;
using Xunit;

public class ProcessUnitTests
{
    // 処理したメッセージIDを記録し、IDごとに指定された戻り値を返すユニット
    private class TestUnit : ProcessUnit
    {
        public List<uint> m_Processed = new List<uint>();
        public Dictionary<uint, MSGPROC_RET_CODE> m_RetCode = new Dictionary<uint, MSGPROC_RET_CODE>();

        protected override MSGPROC_RET_CODE ProcMessage(MessageMeta i_pMeta)
        {
            m_Processed.Add(i_pMeta.id);
            MSGPROC_RET_CODE ret;
            return m_RetCode.TryGetValue(i_pMeta.id, out ret) ? ret : MSGPROC_RET_CODE.MSGPROC_OK;
        }

        /// <summary>
        /// Sets the inherited termination flag, which the next bank Update acts on.
        /// </summary>
        public void Terminate()
        {
            m_bTerminate = true;
        }
    }

    private class TestFactory : ProcessUnitFactory
    {
        public override ProcessUnit CreateProcessUnit()
        {
            return new TestUnit();
        }
    }

    private ProcessUnitBank m_Bank = new ProcessUnitBank();

    private TestUnit Create()
    {
        // An id of 0 from CreateProcessUnit means creation failed.
        ulong id = m_Bank.CreateProcessUnit(new TestFactory(), false, 0, 0, 0, 0);
        Assert.NotEqual(0UL, id);
        return (TestUnit)m_Bank.GetProcessUnitFromId(id);
    }

    private static void Send(ProcessUnit unit, uint id)
    {
        // The second MessageMeta argument is the id that ProcMessage records and looks up in
        // m_RetCode.
        Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED, unit.ReceiveMessage(new MessageMeta(0, id, 0, 0)));
    }

    [Fact]
    public void BankRunsUnitAndItProcessesMessagesAfterTheQueueSwap()
    {
        TestUnit unit = Create();
        Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_READY, unit.GetState());
        Send(unit, 1);

        m_Bank.Update();
        Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_RUNNING, unit.GetState());
        Assert.Empty(unit.m_Processed);

        m_Bank.Update();
        Assert.Equal(new uint[] { 1 }, unit.m_Processed);
    }

    [Fact]
    public void StackDelayMovesMessageBehindTheOthers()
    {
        TestUnit unit = Create();
        unit.m_RetCode[1] = ProcessUnit.MSGPROC_RET_CODE.MSGPROC_STACK_DELAY;
        Send(unit, 1);
        Send(unit, 2);

        // Messages 1 and 2 wait through this first Update, which only makes the unit RUNNING;
        // message 3 arrives after it and is not handled until the third Update, after the delayed
        // 1.
        m_Bank.Update();
        Send(unit, 3);
        m_Bank.Update();
        Assert.Equal(new uint[] { 1, 2 }, unit.m_Processed);

        unit.m_RetCode.Clear();
        m_Bank.Update();
        Assert.Equal(new uint[] { 1, 2, 1, 3 }, unit.m_Processed);
    }

    [Fact]
    public void AbortKeepsMessageAndAbortDropRemovesIt()
    {
        TestUnit unit = Create();
        unit.m_RetCode[1] = ProcessUnit.MSGPROC_RET_CODE.MSGPROC_ABORT;
        Send(unit, 1);
        Send(unit, 2);

        // The first Update only starts the unit; in each later pass, message 1 aborts and is kept,
        // so message 2 is never reached: two passes give [1, 1].
        m_Bank.Update();
        m_Bank.Update();
        m_Bank.Update();
        Assert.Equal(new uint[] { 1, 1 }, unit.m_Processed);

        unit.m_RetCode[1] = ProcessUnit.MSGPROC_RET_CODE.MSGPROC_ABORT_DROP;
        // ABORT_DROP still ends this pass after message 1, and message 2 is handled only on the
        // following Update.
        m_Bank.Update();
        Assert.Equal(new uint[] { 1, 1, 1 }, unit.m_Processed);
        m_Bank.Update();
        Assert.Equal(new uint[] { 1, 1, 1, 2 }, unit.m_Processed);
    }

    [Fact]
    public void TerminatedUnitFinishesAndLeavesTheBank()
    {
        ulong id = m_Bank.CreateProcessUnit(new TestFactory(), false, 0, 0, 0, 0);
        TestUnit unit = (TestUnit)m_Bank.GetProcessUnitFromId(id);
        // The unit is started before Terminate; the next Update marks it FINISHED, and the one
        // after removes it, so the lookup gives null.
        m_Bank.Update();
        unit.Terminate();

        m_Bank.Update();
        Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_FINISHED, unit.GetState());
        m_Bank.Update();
        Assert.Null(m_Bank.GetProcessUnitFromId(id));
    }

    [Fact]
    public void ReceiveMessageIsRefusedBeforeReady()
    {
        // Created without the bank and only initialized, the unit refuses messages with
        // NOT_PROCESSED.
        TestUnit unit = new TestUnit();
        unit.Initialize(false);
        Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED, unit.ReceiveMessage(new MessageMeta()));
    }

    [Fact]
    public void SendMessageToPuWithoutMatchingConnectorIsError()
    {
        TestUnit unit = Create();
        // A connector that was never set up makes SendMessageToPu return ERROR for this
        // MessageMeta.
        unit.SetRelayConnector(new RelayConnector(false));
        Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR, unit.SendMessageToPu(new MessageMeta(0, 0, 1, 5)));
    }
}
