/*
 * Creates, registers and drives process units. CreateProcessUnit gets a unit from a factory and
 * initializes it. It then assigns a generated unique id that keys both the instance map and a
 * PUInfoStore descriptor, and marks the unit ready. Each Update pass starts ready units, updates
 * running ones, and finalizes and removes finished ones. The public entry points take
 * m_ProcessUnitMutex, and the ...Real helpers take no lock of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace zalvano
{
	public class ProcessUnitBank
	{
		private PUInfoStore m_storePuInfo;
		private System.Collections.Hashtable m_mapProcessUnitInstanceList;
		private ulong   m_uiConnectionId;
		private ulong   m_uiProcessUnitIdCounter;

		private int m_ProcessUnitMutex;

		public ProcessUnitBank()
		{
			m_uiConnectionId = 1;
			m_uiProcessUnitIdCounter = 0;
	
			m_storePuInfo = new PUInfoStore();
			m_mapProcessUnitInstanceList = new System.Collections.Hashtable();
			this.m_ProcessUnitMutex = 0;
		}

		/// <summary>
		/// Returns the new unit's id, or 0 when the factory returns null or Initialize returns
		/// nonzero. The category and attribute bytes reach AddProcessUnitReal in a different order
		/// from this method's parameters.
		/// </summary>
		public ulong CreateProcessUnit(ProcessUnitFactory factory, Boolean i_bThread, byte i_ucAttr, byte i_ucCatHigh, byte i_ucCatMiddle, byte i_ucCatLow)
		{
			ProcessUnit pProcessUnit = null;
			ulong uiId = 0;

			Utility.THREAD_SAFE_CANCELABLE_LOCK(this.m_ProcessUnitMutex);

			pProcessUnit = factory.CreateProcessUnit();
			if (pProcessUnit != null) {
				if (pProcessUnit.Initialize(i_bThread) == 0) {
					uiId = AddProcessUnitReal(pProcessUnit, (uint)m_uiConnectionId,
											  i_ucCatHigh, i_ucCatMiddle, i_ucCatLow, i_ucAttr);

					if (uiId != 0) {
						// Id must equal the map key, because Update removes finished units by
						// unit.Id.
						pProcessUnit.Id  = uiId;
						pProcessUnit.GId = uiId;
						pProcessUnit.Ready();
					}
				}
			}

			Utility.THREAD_SAFE_CANCELABLE_UNLOCK();

			if (pProcessUnit != null && uiId == 0) pProcessUnit=null;

			return uiId;
		}

		public ProcessUnit GetProcessUnitFromId(ulong i_uiId)
		{
			ProcessUnit pResult = null; 

			Utility.THREAD_SAFE_CANCELABLE_LOCK(this.m_ProcessUnitMutex);
			pResult = GetProcessUnitFromIdReal(i_uiId);
			Utility.THREAD_SAFE_CANCELABLE_UNLOCK();
			return pResult;
		}

		public void Update()
		{
			Utility.THREAD_SAFE_CANCELABLE_LOCK(this.m_ProcessUnitMutex);

			List<ulong> vProcessUnitIdMap = new List<ulong>();

			foreach (DictionaryEntry entry in m_mapProcessUnitInstanceList)
			{
				ProcessUnit unit = (ProcessUnit)entry.Value;
				switch (unit.GetState())
				{
				case ProcessUnit.PU_STATE.PU_STATE_READY:	unit.Run(); unit.Update(); break;
				case ProcessUnit.PU_STATE.PU_STATE_RUNNING:	unit.Update(); break;
				case ProcessUnit.PU_STATE.PU_STATE_FINISHED: vProcessUnitIdMap.Add(unit.Id); break;
				case ProcessUnit.PU_STATE.PU_STATE_INVALID:	break;
				}
			}

			// Finished units are collected first and removed afterwards because a Hashtable cannot
			// be changed while it is being enumerated. Each unit is finalized before its entry is
			// dropped.
			foreach (ulong uiId in vProcessUnitIdMap) {
				GetProcessUnitFromId(uiId).Finaling();
				RemoveProcessUnitReal(uiId);
			}

			Utility.THREAD_SAFE_CANCELABLE_UNLOCK();
		}

		protected ulong AddProcessUnitReal(ProcessUnit i_pProcessUnit, uint conID, byte i_ucCatHigh, byte i_ucCatMiddle, byte i_ucCatLow, byte i_ucAttr)
		{
			ulong uiPuUniqueId = this.GenerateProcessUnitUniqueIdReal();

			if (uiPuUniqueId > 0) {
				if (i_pProcessUnit != null) {
					m_mapProcessUnitInstanceList.Add(uiPuUniqueId, i_pProcessUnit);
				}

				PUInfoStore.PUID puId = new PUInfoStore.PUID();
				{
					puId.uiUniqueId = uiPuUniqueId;
					puId.uiConnId = conID;
					puId.ucAttr = i_ucAttr;
					puId.ucCatHigh = i_ucCatHigh;
					puId.ucCatMiddle = i_ucCatMiddle;
					puId.ucCatLow = i_ucCatLow;
				}

				m_storePuInfo.Add(ref puId);
			}
			return uiPuUniqueId;
		}

		protected ulong GenerateProcessUnitUniqueIdReal()
		{
			ulong uiPuUniqueId = ProcessUnitManager.INVALID_PUUID;

	        // The connection id (31 bits) fills the bits above bit 20 and the pre-incremented
	        // counter fills the low 20 bits. With connection id 1, the first call gives (1 << 20)
	        // | 1 = 0x100001. Since m_uiConnectionId stays 1 in this class, the result is never 0.
	        uiPuUniqueId =  ((m_uiConnectionId & 0x7fffffff) << 20)  | (++m_uiProcessUnitIdCounter & 0xfffff);
			return uiPuUniqueId;
		}

		protected ProcessUnit GetProcessUnitFromIdReal(ulong i_uiId)
		{
			ProcessUnit pResult = null;

			if (m_mapProcessUnitInstanceList.ContainsKey(i_uiId)) {
				pResult = (ProcessUnit)m_mapProcessUnitInstanceList[i_uiId];
			}

			return pResult;
		}

		/// <summary>
		/// Drops only the instance map entry, not the PUInfoStore descriptor. It takes no lock, and
		/// Update calls it while holding m_ProcessUnitMutex.
		/// </summary>
		public void RemoveProcessUnitReal(ulong i_uiId)
		{
			if (m_mapProcessUnitInstanceList.ContainsKey(i_uiId)) {
				m_mapProcessUnitInstanceList.Remove(i_uiId);
			}
			
		}
	}
}
