/*
 * Supplies new ProcessUnit instances for ProcessUnitBank.CreateProcessUnit to initialize.
 */
namespace zalvano
{
	public abstract class ProcessUnitFactory
	{
		public abstract ProcessUnit CreateProcessUnit();
	}
}
