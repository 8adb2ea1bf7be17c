using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal static bool ManagedInitialized;
	internal static bool StartupComplete;
	internal static bool NativeInitialized;
	internal static int UserCount;
	internal static bool NativeStartedByModule;

	// The module's own exit list, in 4-byte slots, typed as __onexitbegin_app_domain is for the
	// same reason.
	internal static uint __exit_list_size;
	internal static unsafe void* __onexitend_m;
	internal static unsafe void* __onexitbegin_m;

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

	internal static unsafe void InitializeModule(CrtImplementation.LanguageSupport* support)
	{
		InitializeDefaultAppDomain(support);
		RegisterForUnloadEvents(support);
		// The handler is registered, so the unload may now run the exit callbacks.
		UnloadRequested = 1;
	}

	/// <summary>
	/// Sets up the default domain's exit lists and marks start-up complete.
	/// </summary>
	internal static void InitializeExitLists()
	{
		_initatexit_m();
		_initatexit_app_domain();
		RegisterAtExitCallback();
		ManagedInitialized = true;
		StartupComplete = true;
	}

	/// <summary>
	/// The last user's clean-up, for callers without an unsafe context.
	/// </summary>
	internal static unsafe void RunLastUserCleanup()
	{
		RunDllUnloadCleanup(null);
	}

	/// <summary>
	/// The module's own exit list is set up.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasModuleExitList()
	{
		return __onexitbegin_m != null;
	}

	internal static unsafe void CreateExitTable()
	{
		fixed (ExitTable* table = &ThreadExitTable)
		{
			InitExitSlot(table, new object());
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasExitTable()
	{
		fixed (ExitTable* table = &ThreadExitTable)
		{
			return GetExitSlotObject(table) != null;
		}
	}

	internal static unsafe void SetExitSlotObject(ExitTable* table, object value)
	{
		*(int*)table = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToInt32();
	}

	/// <summary>
	/// Registered by RegisterAtExitCallback: frees the exit table's handle when the domain exits.
	/// </summary>
	internal static unsafe void FreeExitTable()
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
		RunExitList(__onexitbegin_m, ref __onexitend_m);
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
