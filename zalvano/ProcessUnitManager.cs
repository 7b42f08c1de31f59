/*
 * Shared constants: zero as the invalid unit and connection id, plus two single-bit masks.
 */
namespace zalvano
{
	public class ProcessUnitManager
	{
		public static ulong  INVALID_PUUID = 0;
		public static uint   INVALID_CONNID = 0;
		public static ulong  PUUIDMASK_RELAYADDR = (1UL << 51);
		public static ulong  PUUIDMASK_TEMPADDR = (1UL << 52);
	}
}
