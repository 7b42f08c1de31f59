/*
 * Drives a message-processing unit through Initialize, Ready, Run and repeated Update calls until
 * it finishes; Finaling resets it to the invalid state for reuse. ReceiveMessage copies incoming
 * messages into one of two queues while UpdateReal drains the other. m_iCurrentMsgQueueIdx decides
 * which queue plays which role and is switched between the THREAD_SAFE_LOCK and UNLOCK calls.
 * Queued messages are dispatched by type and id, and two packet ids become EVENT objects for
 * ProcEvent. Outgoing messages go through the first registered relay connector whose SendPUUID
 * matches the message's source address.
 */
using System;
using System.Collections.Generic;
using Thread = System.Threading.Thread;
using Monitor = System.Threading.Monitor;

using MSGMETA_RET_CODE = zalvano.MessageMeta.MSGMETA_RET_CODE;

namespace zalvano
{
    public class ProcessUnit
    {
        public enum PU_RET_CODE
        {
            ERROR = -1,
            OK = 0,
        };
        public enum MSGPROC_RET_CODE
        {
            MSGPROC_OK = 0,
            MSGPROC_STACK_DELAY,
            MSGPROC_ABORT,
            MSGPROC_ABORT_DROP,
        };
        /// <summary>
        /// INVALID until Ready, READY until Run, RUNNING while Update works, FINISHED once Finish
        /// runs; only Finaling returns the unit to INVALID.
        /// </summary>
        public enum PU_STATE {
            PU_STATE_INVALID = 0,
            PU_STATE_READY,
            PU_STATE_RUNNING,
            PU_STATE_FINISHED
        };

        public enum PU_EVENT {
            PU_EVENT_INVALID = 0,
            PU_EVENT_NOTIFY_DEREG_GPU,
            PU_EVENT_NOTIFY_DISCONNECTED_SOCKET,
            PU_EVENT_ADDITIONAL_BASE = 4096
        };

        public ProcessUnit()
        {
            m_uiId = 0;
            m_uiGid = 0;
            m_bInitialize = false;
            m_bTerminate = false;
            m_bKill = false;
            m_uiType = 0;
            m_State = PU_STATE.PU_STATE_INVALID;
            m_RelayConnector = new List<zalvano.RelayConnector>(1);
            m_MessageQueue0 = new Queue<MessageMeta>();
            m_MessageQueue1 = new Queue<MessageMeta>();

            m_MessageMutex = 0;
        }

        /// <summary>
        /// Refused while RUNNING or FINISHED, so a finished unit must go through Finaling first. A
        /// repeat call runs Finaling, which also zeroes m_uiId, m_uiGid and m_uiType. Both queues
        /// are then emptied and processing restarts on queue 0.
        /// </summary>
        public virtual PU_RET_CODE Initialize(bool i_bThread)
        {
            PU_RET_CODE ret = ProcessUnit.PU_RET_CODE.OK;

            /// check state is not running or finish then Cannot initialize.
            if ( this.m_State == ProcessUnit.PU_STATE.PU_STATE_RUNNING ||
                 this.m_State == ProcessUnit.PU_STATE.PU_STATE_FINISHED )
            {
                return ProcessUnit.PU_RET_CODE.ERROR;
            }

            if (this.m_bInitialize == true)
            {
                Finaling();    
            }
            /// clear.
            this.m_MessageQueue0.Clear();
            this.m_MessageQueue1.Clear();
            this.m_iCurrentMsgQueueIdx = 0;

            /// set initalize true
            this.m_bInitialize = true;

            return ret;
        }

        /// <summary>
        /// Finishes a READY or RUNNING unit, then resets the flags, state, ids and type, and
        /// empties both queues between the lock calls.
        /// </summary>
        public virtual void Finaling()
        {
            if ( this.m_State != ProcessUnit.PU_STATE.PU_STATE_INVALID &&
                 this.m_State != ProcessUnit.PU_STATE.PU_STATE_FINISHED )
            {
                Finish();
            }    

            /// initialize
            this.m_bInitialize = false;
            this.m_State = ProcessUnit.PU_STATE.PU_STATE_INVALID;
            this.m_bKill = false;
            this.m_bTerminate = false;
            this.m_uiType = 0;
            this.m_uiId = 0;
            this.m_uiGid = 0;

            Utility.THREAD_SAFE_LOCK( this.m_MessageMutex );
            /// clear
            this.m_MessageQueue0.Clear();
            this.m_MessageQueue1.Clear();
            this.m_iCurrentMsgQueueIdx = 0;
            Utility.THREAD_SAFE_UNLOCK( this.m_MessageMutex );
        }

        protected virtual void Finish()
        {
            this.m_State = ProcessUnit.PU_STATE.PU_STATE_FINISHED;
        }

        /// <summary>
        /// Runs before messages on each update. Any nonzero return ends this update and makes
        /// Update call Finish; here it returns 1 once m_bTerminate is set.
        /// </summary>
        protected virtual int ProcUpdate()
        {
            if ( this.m_bTerminate )
            {
                return 1;
            }
            
            return 0;
        }

        public virtual void Ready()
        {
            if ( this.m_bInitialize )
            {
                if ( this.m_State == ProcessUnit.PU_STATE.PU_STATE_INVALID )
                {
                    this.m_State = ProcessUnit.PU_STATE.PU_STATE_READY;
                }
            }
        }

        public ProcessUnit.PU_RET_CODE Run()
        {
            if ( this.m_State != ProcessUnit.PU_STATE.PU_STATE_READY )
            {
                return ProcessUnit.PU_RET_CODE.ERROR;
            }

            ProcessUnit.PU_RET_CODE ret = ProcessUnit.PU_RET_CODE.OK;
            if ( ret == PU_RET_CODE.OK )
            {
                this.m_State = ProcessUnit.PU_STATE.PU_STATE_RUNNING;
            }

            return ret;
        }

        /// <summary>
        /// Does nothing unless RUNNING. When m_bKill is set, UpdateReal is skipped and pu_ret stays
        /// -1, so the unit finishes without processing; a nonzero UpdateReal result finishes it the
        /// same way.
        /// </summary>
        public void Update()
        {
            int pu_ret = -1;

            // running check.
            if ( m_State != ProcessUnit.PU_STATE.PU_STATE_RUNNING )
            {
                return;
            }

            if ( m_bKill != true ) {
                pu_ret = UpdateReal();
            }

            if ( pu_ret != 0 ) {
                Finish();
            }
        }

        public  int UpdateReal()
        {
            int ret = 0;
            
            ret = ProcUpdate();
            if ( ret != 0 ) {
                return ret;
            }

            /// process messages.
            // select queue.
            System.Collections.Generic.Queue<MessageMeta> msgQueue
                = m_iCurrentMsgQueueIdx == 0 ? m_MessageQueue0 : m_MessageQueue1;
            //process
            MessageMeta iter = null;
            // Counts messages pushed to the back by STACK_DELAY. The loop stops once the queue
            // holds no more messages than this count, so each message is delayed at most once per
            // update.
            UInt32 itCnt = 0;
            bool abort = false;

            // Example: for [A, B, C] where A and C return STACK_DELAY and B returns OK, A moves
            // back ([B, C, A], count 1), B is removed ([C, A]), and C moves back ([A, C], count
            // 2). With 2 messages not above 2, the loop ends and A and C wait for the next update.
            while ( msgQueue.Count != 0 && msgQueue.Count > itCnt ) {
                iter = msgQueue.Peek();
                MSGPROC_RET_CODE pRet = ProcMessage( iter );

                // OK and any unlisted code remove the head. ABORT stops and leaves the message at
                // the head to be tried first next update. ABORT_DROP removes it and stops.
                switch ( pRet ) {
                    case MSGPROC_RET_CODE.MSGPROC_OK:
                    default:
                        msgQueue.Dequeue();
                        break;
                    case MSGPROC_RET_CODE.MSGPROC_STACK_DELAY:
                        msgQueue.Dequeue();
                        msgQueue.Enqueue( iter );
                        ++itCnt;
                        break;
                    case MSGPROC_RET_CODE.MSGPROC_ABORT:
                        abort = true;
                        break;
                    case MSGPROC_RET_CODE.MSGPROC_ABORT_DROP:
                        msgQueue.Dequeue();
                        abort = true;
                        break;
                }

                if ( abort ) {
                    break;
                }
            }

            if ( ret != 0 ) {
                return ret;
            }

            /// Finalize.
            Utility.THREAD_SAFE_LOCK( this.m_MessageMutex );
            // If messages remain, those received meanwhile are moved behind them and this same
            // queue is processed next time, which keeps arrival order. If the queue was drained,
            // the index flips so the receiver and the processor swap queues.
            if ( msgQueue.Count != 0 )
            {
                // get other queue.
                Queue<MessageMeta> other = ( ( m_iCurrentMsgQueueIdx ^ 1 ) == 0 ? m_MessageQueue0 : m_MessageQueue1 );

                while ( other.Count > 0 )
                {
                    msgQueue.Enqueue( other.Dequeue() );
                }

                other.Clear();
            }
            else
            {
                m_iCurrentMsgQueueIdx ^= 1;
            }
            Utility.THREAD_SAFE_UNLOCK( this.m_MessageMutex );

            return ret;
        }

        /// <summary>
        /// Returns ERROR when no non-null connector matches sadr or when Post does not return OK.
        /// </summary>
        public MSGMETA_RET_CODE SendMessageToPu( MessageMeta metaData )
        {
            Int32 connIdx = -1;

            for ( int i = 0; i < m_RelayConnector.Count; ++i )
            {
                if ( this.m_RelayConnector[i] != null && this.m_RelayConnector[i].SendPUUID == metaData.sadr )
                {
                    connIdx = i;
                    break;
                }
            }

            if ( connIdx < 0 )
            {
                return MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
            }

            if ( m_RelayConnector[connIdx].Post( metaData ) == Connector.CONNECTOR_RET_CODE.OK )
            {
                return MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED;
            }

            return MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
        }

        /// <summary>
        /// Accepts only non-null messages while READY or RUNNING and while neither m_bTerminate nor
        /// m_bKill is set; anything else returns NOT_PROCESSED. A copy is queued, so the caller
        /// keeps its object. Messages received while READY wait until Run lets Update process them.
        /// </summary>
        public MSGMETA_RET_CODE ReceiveMessage( MessageMeta i_pMeta )
        {
            MSGMETA_RET_CODE ret = MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED;

            if ( ( m_State != ProcessUnit.PU_STATE.PU_STATE_READY &&
                     m_State != ProcessUnit.PU_STATE.PU_STATE_RUNNING ) ||
                   i_pMeta == null || this.m_bTerminate == true || m_bKill == true )
            {
                return MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED;
            }

            Utility.THREAD_SAFE_LOCK( this.m_MessageMutex );
            /// select queue.
            Queue<MessageMeta> msgQueue =
                this.m_iCurrentMsgQueueIdx != 0 ? m_MessageQueue0 : m_MessageQueue1;
            /// make copy.
            MessageMeta pMeta = i_pMeta.Copy();
            /// probe
            msgQueue.Enqueue( pMeta );

            Utility.THREAD_SAFE_UNLOCK( this.m_MessageMutex );

            return ret;
        }

        /// <summary>
        /// The four listed types all go to ProcProcessUnitMessage. Unknown types are logged and
        /// return OK, so UpdateReal drops them.
        /// </summary>
        protected virtual MSGPROC_RET_CODE ProcMessage( MessageMeta i_pMeta )
        {
            MSGPROC_RET_CODE ret = MSGPROC_RET_CODE.MSGPROC_OK;

            MSGMETA_TYPE_LIB type = (MSGMETA_TYPE_LIB)i_pMeta.type;
            switch ( type ) {
                case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_BEGIN___ :
                    ret = ProcProcessUnitMessage( i_pMeta );
                    break;
                case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL :
                    ret = ProcProcessUnitMessage( i_pMeta );
                    break;
                case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_SERVER_TOLOCALPU :
                    ret = ProcProcessUnitMessage( i_pMeta );
                    break;
                case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_CNCTR_GAME:
                    ret = ProcProcessUnitMessage(i_pMeta);
                    break;
                default:
                    zalvano.Utility.DNALOG_DNA_NOTICE_RT( "receieve unknown message type (puType=%u, puId=0x%016lx, puGid=0x%016lx, pkttype=0x%08x, from=0x%016lx)",
                        this.m_uiType, this.Id, this.GId, i_pMeta.type, i_pMeta.sadr );
                    break;
            }

            return ret;
        }
        /// <summary>
        /// Turns the two known packet ids into EVENT objects that carry the payload and the queued
        /// message, and passes them to ProcEvent; other ids are only logged. Every path returns OK,
        /// so UpdateReal always dequeues the message afterwards.
        /// </summary>
        public virtual MSGPROC_RET_CODE ProcProcessUnitMessage( MessageMeta i_pMeta )
        {
            MSGPROC_RET_CODE ret = MSGPROC_RET_CODE.MSGPROC_OK;

            switch ( (PACKET_TYPE_LIB)i_pMeta.id ) {
                case PACKET_TYPE_LIB.PKTTYPE_PNW_NOTIFY_DEREG_GPU:
                    {
                        zalvano.EVENT e1 = new zalvano.EVENT();
                        e1.type = (uint)PU_EVENT.PU_EVENT_NOTIFY_DEREG_GPU;
                        e1.sender = this;
                        e1.param = i_pMeta.data();
                        e1.msg = i_pMeta;
                        ProcEvent( e1 );
                    }
                    break;
                case PACKET_TYPE_LIB.PKTTYPE_CLC_CONDISCONNECTED:
                    {
                        zalvano.EVENT e2 = new zalvano.EVENT();
                        e2.type = (uint)PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET;
                        e2.sender = this;
                        e2.param = i_pMeta.data();
                        e2.msg = i_pMeta;
                        ProcEvent( e2 );
                    }
                    break;
                default:
                    {
                        zalvano.Utility.DNALOG_DNA_NOTICE_RT( i_pMeta.id.ToString() + "  receieve unknown pu_message type (puType=%u, puId=0x%016llx, puGid=0x%016llx, pkttype=0x%08x, from=%s-0x%016llx\n",
                        this.m_uiType, this.Id, this.GId, i_pMeta.id, i_pMeta.type == (uint)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOLOCAL ? "lpu" : "gpu", i_pMeta.sadr );
                        break;
                    }
            }

            return ret;
        }

        /// <summary>
        /// Empty here, so events have no effect unless this is overridden.
        /// </summary>
        protected virtual void ProcEvent( EVENT i_pEvent ) { }

        #region general
        /// add, erase sender.
        public bool SetRelayConnector( RelayConnector rConnector )
        {
            bool ret = false;

            // Adds the connector only if it is not already listed and reports whether it was
            // added. A null entry can be added once; SendMessageToPu skips it.
            if ( !this.m_RelayConnector.Contains( rConnector ) )
            {
                m_RelayConnector.Add( rConnector );
                ret = true;
            }

            return ret;
        }

        #endregion // general

        #region attributes
        internal ulong Id
        {
            get                     { return m_uiId; }
            set                     { m_uiId = value; }
        }
        internal ulong GId
        {
            get                     { return m_uiGid; }
            set                     { m_uiGid = value; }
        }

        #endregion // attributes


        public ProcessUnit.PU_STATE GetState()
        {
            return this.m_State;
        }


        /// <summary>
        /// Set by Initialize, required by Ready, cleared by Finaling.
        /// </summary>
        protected bool m_bInitialize;    ///< initialize.
        /// <summary>
        /// Checked by ProcUpdate and ReceiveMessage; once set, the unit finishes on its next
        /// Update.
        /// </summary>
        protected bool  m_bTerminate;    ///< Internal termination flag.
        /// <summary>
        /// Checked by Update, which then finishes without processing, and by ReceiveMessage.
        /// </summary>
        protected bool m_bKill;         ///< External termination forced termination flag.

        protected PU_STATE m_State;

        // univerce id
        protected ulong m_uiId;
        protected ulong m_uiGid;
        protected uint m_uiType;

        /// message processor.
        protected Queue<MessageMeta> m_MessageQueue0;
        protected Queue<MessageMeta> m_MessageQueue1;
        /// <summary>
        /// 0 makes UpdateReal process m_MessageQueue0 and ReceiveMessage fill m_MessageQueue1, and
        /// 1 swaps these roles; it flips only when the processed queue is drained.
        /// </summary>
        protected int m_iCurrentMsgQueueIdx;           ///< Message process is called currently.
        /// message mutex
        protected int m_MessageMutex;
        /// <summary>
        /// Searched in insertion order by SendMessageToPu.
        /// </summary>
        protected List<RelayConnector> m_RelayConnector;
    }
}
