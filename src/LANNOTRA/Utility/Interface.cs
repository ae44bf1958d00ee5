namespace LANNOTRA
{
		/// <summary>
		/// Interface for define each plugin class must have Execute method.
		/// </summary>
		public interface IPlugin
		{
				/// <summary>
				/// Called with the CIO to use and a flag for offline execution.
				/// </summary>
				void Execute(CIO io,bool ifOffline);
		}
}
