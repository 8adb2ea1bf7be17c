using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	// je: the managed exit lists are set up; jf: start-up is complete; jg: the native half is
	// started; jh: the users of the module; jp: this module started the native run-time.
	internal static bool je;
	internal static bool jf;
	internal static bool jg;
	internal static int jh;
	internal static bool jp;

	// The module's own exit list (begin jx, end jw, jv 4-byte slots), typed as
	// __onexitbegin_app_domain is for the same reason.
	internal static uint jv;
	internal static unsafe void* jw;
	internal static unsafe void* jx;

	// uint.MaxValue: no reason was recorded by the native half.
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// The start a mixed module gets from its loader.
	/// </summary>
	static unsafe Module1()
	{
		CrtImplementation.LanguageSupport support;
		AllocateHandleSlot(&support);
		try
		{
			StartManagedRun(&support);
		}
		finally
		{
			FreeHandleSlotPointer(&support);
		}
	}

	internal static unsafe void rw(CrtImplementation.LanguageSupport* support)
	{
		ReportInitFailure(support);
		ReportUnloadRegistrationFailure(support);
		// The handler is registered, so the unload may now run the exit callbacks.
		UnloadRequested = 1;
	}

	/// <summary>
	/// Sets up the default domain's exit lists and marks start-up complete.
	/// </summary>
	internal static void ri()
	{
		_initatexit_m();
		_initatexit_app_domain();
		RegisterAtExitCallback();
		je = true;
		jf = true;
	}

	/// <summary>
	/// The last user's clean-up.
	/// </summary>
	internal static unsafe void rz()
	{
		RunDllUnloadCleanup(null);
	}

	/// <summary>
	/// The module's own exit list is set up.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool re()
	{
		return jx != null;
	}

	/// <summary>
	/// The native half has recorded a DllMain reason.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool rf()
	{
		return IsDllMainInitialized();
	}

	internal static unsafe void sk()
	{
		fixed (ExitTable* table = &ThreadExitTable)
		{
			InitExitSlot(table, new object());
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool sl()
	{
		fixed (ExitTable* table = &ThreadExitTable)
		{
			return GetExitSlotObject(table) != null;
		}
	}

	internal static unsafe void sx(ExitTable* table, object value)
	{
		*(int*)table = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToInt32();
	}

	/// <summary>
	/// Registered by RegisterAtExitCallback: frees the exit table's handle when the domain exits.
	/// </summary>
	internal static unsafe void sp()
	{
		fixed (ExitTable* table = &ThreadExitTable)
		{
			((GCHandle)GetExitSlotObject(table)).Free();
			*(int*)table = 0;
		}
	}

	/// <summary>
	/// Appends to the app-domain exit list, doubling it when full. Its size counts the 4-byte
	/// slots of _initatexit_app_domain, so a pointer may take two.
	/// </summary>
	internal static unsafe void _atexit_m_appdomain(delegate*<void> func)
	{
		long used = (byte*)__onexitend_app_domain - (byte*)__onexitbegin_app_domain;
		if (used + sizeof(void*) > __exit_list_size_app_domain * 4L)
		{
			__exit_list_size_app_domain *= 2u;
			__onexitbegin_app_domain = Marshal.ReAllocHGlobal((IntPtr)__onexitbegin_app_domain, (IntPtr)(__exit_list_size_app_domain * 4L)).ToPointer();
			__onexitend_app_domain = (byte*)__onexitbegin_app_domain + used;
		}
		*(void**)__onexitend_app_domain = func;
		__onexitend_app_domain = (void**)__onexitend_app_domain + 1;
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(__onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(jx, ref jw);
	}

	/// <summary>
	/// Runs an exit list newest first and leaves it empty.
	/// </summary>
	private static unsafe void RunExitList(void* begin, ref void* end)
	{
		while (end > begin)
		{
			end = (void**)end - 1;
			((delegate*<void>)*(void**)end)();
		}
	}
}
