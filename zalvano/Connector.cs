/*
 * Base for a chain of connectors: it keeps links to an upstream and a downstream connector and a
 * lock counter. The lock pair takes no real lock; it only counts nesting and prints a console
 * message on a second lock or on an unlock at zero.
 */
using System;

namespace zalvano
{

    public class Connector
    {
		public enum CONNECTOR_RET_CODE
		{
			ERROR = -1,
			OK    = 0
		};
		
		protected Connector m_UpStream;	// upper stream connector
		protected Connector m_DownStream;           // down stream connector
       
        private uint m_LockCounter;

        public Connector()
        {
            m_LockCounter = 0;
        }
	
        protected void ConnectorThreadLock()
        {
            if (++m_LockCounter > 1)
            {
                Console.WriteLine("multiple lock is occured (lock count={0})", m_LockCounter);
            }
        }

        protected void ConnectorThreadUnlock()
        {
            if (0 == m_LockCounter)
            {
                Console.WriteLine("over-unlock is occured, lock count is zero already.");
            }
            else
            {
                --m_LockCounter;
            }
        }
    };
}
