/*
 * Keeps one descriptor per process-unit unique id in a Hashtable keyed by that id, filled by
 * ProcessUnitBank as units register. Add brackets AddReal with lock calls on m_PuIdListRWLock, and
 * a repeated id replaces the older entry after a warning.
 */
using System;
using System.Collections;

namespace zalvano
{
	public class PUInfoStore
	{
		public struct PUID
		{
			public ulong   uiUniqueId;
			public uint    uiConnId;
			public byte    ucAttr;
			public byte    ucCatHigh;
			public byte    ucCatMiddle;
			public byte    ucCatLow;
		}

		public static uint INVALID_CONNID = 0;
		private System.Collections.Hashtable m_mapSystemExistingPuIdList;
		private Int32 m_PuIdListRWLock;

		public PUInfoStore()
		{
			m_mapSystemExistingPuIdList = new System.Collections.Hashtable();
			this.m_PuIdListRWLock = 0;
		}

		public Boolean Add(ref PUID i_refPuId)
		{
			Utility.THREAD_SAFE_RWLOCK_LOCK_WRITE(this.m_PuIdListRWLock);
			AddReal(ref i_refPuId);
			Utility.THREAD_SAFE_RWLOCK_UNLOCK(this.m_PuIdListRWLock);
			// Always true; failures inside AddReal are only printed to the console.
			return true;
		}

		protected Boolean AddReal(ref PUID i_refPuId)
		{
			try
			{
			// Removing first stops Hashtable.Add from throwing on a duplicate key, so the newest
			// descriptor wins.
			if (m_mapSystemExistingPuIdList.ContainsKey(i_refPuId.uiUniqueId)) {
				m_mapSystemExistingPuIdList.Remove(i_refPuId.uiUniqueId);
				Utility.DNALOG_DNA_WARNING_RT("duplicated PUID (PUInfoStore::AddReal)");
			}
				m_mapSystemExistingPuIdList.Add(i_refPuId.uiUniqueId, i_refPuId);
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
			}
			return true;
		}
	}
}
