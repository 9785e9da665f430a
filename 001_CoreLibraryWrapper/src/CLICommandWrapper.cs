using System;
using System.Runtime.InteropServices;
using TMMCLICore;

namespace CoreLibraryWrapper
{
	public partial class CLICommandWrapper : IDisposable
	{
		unsafe public CLICommand* cliCommand;

		static bool m_translationInstalled;

		
		/// <summary>
		/// Native release happens only on an explicit Dispose; passing false releases nothing.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing == true)
			{
				DisposeNative();
			}
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
