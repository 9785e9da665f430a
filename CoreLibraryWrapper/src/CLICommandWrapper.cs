using System;
using System.Runtime.InteropServices;
using TMMCLICore;

namespace CoreLibraryWrapper
{
	public partial class CLICommandWrapper : IDisposable
	{
		unsafe public CLICommand* cliCommand;

		static bool m_translationInstalled;


		unsafe public CLICommandWrapper(string name)
		{
			CLICommand* allocated = (CLICommand*)NativeHeap.Allocate((uint)sizeof(CLICommand));
			cliCommand = allocated->NameConstructor(name);
		}


		/// <summary>
		/// An internal argument is a setting that the core reads itself; the others are the command's own.
		/// </summary>
		unsafe public void push_back(string key, string value, bool isInternal)
		{
			cliCommand->push_back(key, value, isInternal);
		}


		unsafe public string getName()
		{
			return cliCommand->getName();
		}


		/// <summary>
		/// Destroys the native command, frees its block and clears the pointer; a second call does nothing.
		/// </summary>
		unsafe void DisposeNative()
		{
			if (cliCommand != null)
			{
				cliCommand->Destructor();
				NativeHeap.Free(cliCommand);
				cliCommand = null;
			}
		}
		
		/// <summary>
		/// Native release happens only on an explicit Dispose; passing false releases nothing.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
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
