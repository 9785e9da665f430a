using TMMCLICore;

namespace CoreLibraryWrapper
{
	/// <summary>
	/// Holds no state, and constructing it allocates no native memory.
	/// </summary>
	public class BaseService
	{
		public BaseService()
		{
		}


		/// <summary>
		/// The core keeps the locale, which it sends with each request to the management service.
		/// </summary>
		public void setLocale(string locale)
		{
			CLICore.setLocale(locale);
		}


		/// <summary>
		/// Runs the command in the core and wraps the new native result, which the caller then owns.
		/// </summary>
		unsafe public CLIDataWrapper ServiceWrapper(CLICommandWrapper command)
		{
			return CLIDataWrapper.adopt(CLICore.Execute(command.cliCommand));
		}
	}
}
