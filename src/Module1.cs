/*
 * Handles start-up and shutdown of a module that mixes native and managed code, and lets native
 * callers reach managed UI code. Process-wide fields marked FixedAddressValueType hold progress
 * states, a user count and unload flags. StartManagedRun counts a user and stores a failure
 * message in a GCHandle slot before each stage. If a stage fails, it releases the count and raises
 * a load failure carrying the last stored message. Unload runs through OnAppDomainUnload or
 * ReleaseUnloadHandle, and the caller that drops UserCount to zero runs final cleanup. The rest
 * manages reference-counted native string buffers, whose header sits 8 bytes before the
 * characters, and GCHandle slots that connect native structures to managed wizard controllers and
 * the TaxCenterAgent.
 */
using System;
using System.Threading;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;
using Microsoft.VisualC;
using System.Diagnostics;
using Intuit.FenriVex.TaxCenter;
using Intuit.FenriVex.UI.InterOpUtils;
using TaxCenterUI;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType gives one instance of this field for the whole process, shared by
	/// every app domain. OnAppDomainUnload sets it to 1 with Interlocked.Exchange, so later calls
	/// skip the exit work until ResetExitHandled sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitHandled;

	[FixedAddressValueType]
	internal static CrtImplementation.Progress.State RegistrationProgress;

	[FixedAddressValueType]
	internal static bool ReadyFlag;

	[FixedAddressValueType]
	internal static CrtImplementation.Progress.State UnloadProgress;

	/// <summary>
	/// While this is 0, OnAppDomainUnload does nothing. ResetUnloadRequested clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int UnloadRequested;

	[FixedAddressValueType]
	internal static CrtImplementation.Progress.State InitProgress;

	[FixedAddressValueType]
	internal static CrtImplementation.Progress.State CleanupProgress;

	/// <summary>
	/// _initatexit_app_domain sets this to 32 alongside a 128-byte block, which gives 4 bytes per
	/// slot.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static ExitTable ThreadExitTable;

	// void* rather than delegate*<void>*: Mono cannot compile a method that touches a pointer to a function pointer.
	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_app_domain;

	/// <summary>
	/// Right after _initatexit_app_domain this equals __onexitbegin_app_domain, so an equal pair
	/// means the list holds no entries.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* __onexitend_app_domain;

	/// <summary>
	/// MethodImplOptions.Unmanaged marks the body as native code inside this image, so no export
	/// lookup happens for these declarations.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "_amsg_exit", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[DllImport("KERNEL32.dll", ExactSpelling = false, EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	/// <summary>
	/// Both ThrowModuleLoadFailure overloads take the stage message read from the handle slot, one
	/// with and one without the exception that caused the failure. StartManagedRun calls them from
	/// its catch blocks.
	/// </summary>
	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadFailure(string p0, Exception p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadFailure(string p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void FlushLog();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void ReportNestedException(Exception p0, Exception p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void RegisterUnloadHandler(EventHandler p0);

	/// <summary>
	/// Entry points written as ?name@@... are C++ decorated names, so these imports bind directly
	/// to specific native functions and members.
	/// </summary>
	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?_cexit@@YMMXXZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?terminate@@YMXXZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void terminate();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "__FrameUnwindFilter", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// ThisCall imports pass the object being acted on as the first pointer. Here p0 is the
	/// NativeString being built and p1 the source.
	/// </summary>
	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeString* ConstructNativeString(NativeString* p0, NativeString* p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DestroyNativeString(NativeString* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* GetNativeStringChars(NativeString* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeMoveAssigner* CompareStringRanges(NativeMoveAssigner* p0, NativeMoveAssigner* p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeCopyAssigner* CompareCharPointers(NativeCopyAssigner* p0, NativeCopyAssigner* p1);

	[DllImport("libcpmtd.dll", ExactSpelling = false, EntryPoint = "??3@YMXPAX@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void @delete(void* p0);

	[DllImport("MSVCR80D.dll", ExactSpelling = true, EntryPoint = "_purecall", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern int _purecall();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void FreeBuffer(void* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??0exception@std@@QAE@ABV01@@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe std.exception* ConstructException(std.exception* p0, std.exception* p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??1exception@std@@UAE@XZ", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DestroyException(std.exception* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?what@exception@std@@UBEPBDXZ", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* GetExceptionMessage(std.exception* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??0AssertFunctor@Ops@Util@@QAE@XZ", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ConstructAssertFunctor(NativeOps.AssertFunctor* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??0MessageFunctor@Ops@Util@@QAE@XZ", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ConstructMessageFunctor(NativeOps.MessageFunctor* p0);

	/// <summary>
	/// The bool parameter and the return value are both marshalled as one byte (U1), matching a
	/// one-byte native bool rather than the four-byte default.
	/// </summary>
	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?Assert@Ops@Util@@QAE_NPBD0HPBD1@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern unsafe bool ReportAssert(NativeOps* p0, [MarshalAs(UnmanagedType.U1)] bool p1, sbyte* p2, sbyte* p3, int p4, sbyte* p5, sbyte* p6);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??4AssertFunctor@Ops@Util@@QAEHW4EventType@123@PBD101@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeOps.AssertFunctor* CreateAssertFunctor(NativeOps.AssertFunctor* p0, NativeOps* p1, sbyte* p2, int p3, sbyte* p4, sbyte* p5, NativeOps.EventType p6);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?AssertOut@AssertFunctor@Ops@Util@@QAE_NPAPBD@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern unsafe bool InvokeAssertFunctor(NativeOps.AssertFunctor* p0, [MarshalAs(UnmanagedType.U1)] bool p1, sbyte** p2);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??4MessageFunctor@Ops@Util@@QAEHW4Level@123@W4EventType@123@PBD11H1@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeOps.MessageFunctor* CreateMessageFunctor(NativeOps.MessageFunctor* p0, NativeOps* p1, NativeOps.Level p2, NativeOps.EventType p3, sbyte* p4, int p5, sbyte* p6, sbyte* p7);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?_Trim@_String_base@std@@CAIPBD@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetStringLength(sbyte* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??0Ops@Util@@QAE@XZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeOps* GetNativeOps();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?getIMemoryManager@Util@@YMPAVIMemoryManager@1@XZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe Util.IMemoryManager* GetMemoryManager();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?_Assign@_String_base@std@@CAXPADIPBD@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* CopyMemory(sbyte* p0, uint p1, sbyte* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DestroyLengthError(std.length_error* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* AllocLengthError(std.length_error* p0, uint p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe std._Timevec* AddTimeVectors(std._Timevec* p0, std._Timevec* p1);

	/// <summary>
	/// This overload builds a NativeString from a zero-terminated char pointer rather than from
	/// another NativeString.
	/// </summary>
	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeString* ConstructNativeString(NativeString* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeAllocator* CreateAllocator(NativeAllocator* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DestroyAllocator(NativeAllocator* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void AllocateWithStringHolder(NativeAllocator* p0, NativeStringBuffer2* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeTransferHelper* AssignIterator(NativeTransferHelper* p0, NativeTransferHelper* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern unsafe std.length_error* AssignLengthError(std.length_error* p0, std.length_error* p1);

	[DllImport("libcpmtd.dll", ExactSpelling = false, EntryPoint = "??2@YMPAXI@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* AllocateMemory(uint p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?__CxxQueryExceptionSize@@YMHXZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "__CxxDetectRethrow", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __CxxDetectRethrow(void* p0);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "_CxxThrowException@8", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "__CxxUnregisterExceptionObject", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "__CxxExceptionFilter", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "?_invalid_parameter_noinfo@@YMXXZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern void _invalid_parameter_noinfo();

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "__CxxRegisterExceptionObject", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, EntryPoint = "??0exception@std@@QAE@ABQBD@Z", CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe std.exception* ConstructException(std.exception* p0, sbyte** p1);

	[DllImport("QBTAXNZSBridge.dll", ExactSpelling = false, CallingConvention = CallingConvention.ThisCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe std.exception* ConstructException(std.exception* p0);

	/// <summary>
	/// __native_dllmain_reason stays uint.MaxValue until a DllMain reason is recorded, so any other
	/// value means DllMain has run.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainInitialized()
	{
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllProcessAttach()
	{
		// Reason 1 is process attach. Reason 0, checked below, is process detach.
		return __native_dllmain_reason == 1u;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllProcessDetach()
	{
		return __native_dllmain_reason == 0u;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsVcclrInitialized()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// Trace: reason uint.MaxValue returns true at once. Reason 1 with __native_vcclrit_reason
	/// still uint.MaxValue returns false. Reason 2 with vcclrit unset returns true, since 2 is
	/// neither attach nor detach.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeRuntimeUnloading()
	{
		if (!IsDllMainInitialized())
		{
			return true;
		}
		if (IsVcclrInitialized())
		{
			return true;
		}
		return !IsDllProcessAttach() && !IsDllProcessDetach();
	}

	/// <summary>
	/// Returns 0 and ignores its cookie, matching the int(void*) shape of RunDllUnloadCleanup.
	/// </summary>
	internal static unsafe int NoOpExitCallback(void* cookie)
	{
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunManagedExit()
	{
		// Managed exit runs either when HasModuleExitList() holds and ManagedInitialized is false,
		// or when IsDllMainInitialized() holds, NativeInitialized is false and native start-up
		// has not begun.
		return (HasModuleExitList() && !ManagedInitialized) || (IsDllMainInitialized() && !NativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsStartupComplete()
	{
		return StartupComplete;
	}

	/// <summary>
	/// Together with ResetExitHandled, this puts the gate used by OnAppDomainUnload back to its
	/// zero state.
	/// </summary>
	internal static void ResetUnloadRequested()
	{
		UnloadRequested = 0;
	}

	internal static void ResetExitHandled()
	{
		ExitHandled = 0;
	}

	internal static void ClearReadyFlag()
	{
		ReadyFlag = false;
	}

	internal static void ResetInitProgress()
	{
		InitProgress = CrtImplementation.Progress.State.NotStarted;
	}

	internal static void ResetUnloadProgress()
	{
		UnloadProgress = CrtImplementation.Progress.State.NotStarted;
	}

	internal static void ResetCleanupProgress()
	{
		CleanupProgress = CrtImplementation.Progress.State.NotStarted;
	}

	internal static void ResetRegistrationProgress()
	{
		RegistrationProgress = CrtImplementation.Progress.State.NotStarted;
	}

	/// <summary>
	/// The stage message is stored before any work, so a caller that catches a failure from
	/// InitializeExitLists can read this message with GetHandleMessage.
	/// </summary>
	internal static unsafe void InitializeDefaultAppDomain(CrtImplementation.LanguageSupport* support)
	{
		SetHandleMessage((HandleSlot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeExitLists();
	}

	[DebuggerStepThrough]
	internal static unsafe void RegisterForUnloadEvents(CrtImplementation.LanguageSupport* support)
	{
		SetHandleMessage((HandleSlot*)support, "The C++ module failed to load during registration for the unload events.\n");
		// OnAppDomainUnload is the registered handler, and it only acts once UnloadRequested is
		// nonzero.
		RegisterUnloadHandler(new EventHandler(OnAppDomainUnload));
	}

	/// <summary>
	/// Calls _app_exit_callback with no gate. OnAppDomainUnload calls the same callback only behind
	/// its UnloadRequested and ExitHandled checks.
	/// </summary>
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Ignores the cookie and returns 0 on every path, like NoOpExitCallback.
	/// </summary>
	internal static unsafe int RunDllUnloadCleanup(void* cookie)
	{
		// _cexit runs only when NativeStartedByModule is set. Afterwards native start-up is marked
		// uninitialised again, so a later load can re-run it.
		_exit_callback();
		// ManagedInitialized and NativeInitialized are cleared whether or not native start-up ran
		// here, so ShouldRunManagedExit sees both as false afterwards.
		ManagedInitialized = false;
		if (NativeStartedByModule)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			NativeStartedByModule = false;
		}
		NativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		// Both conditions are needed. UnloadRequested must be set, and the Exchange lets a single
		// caller through by switching ExitHandled from 0 to 1.
		if (UnloadRequested != 0 && Interlocked.Exchange(ref ExitHandled, 1) == 0)
		{
			// The decrement result is read before the exit callback runs. Only the caller that
			// takes UserCount to zero runs RunLastUserCleanup.
			bool lastUser = Interlocked.Decrement(ref UserCount) == 0;
			_app_exit_callback();
			if (lastUser)
			{
				RunLastUserCleanup();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void ReleaseUnloadHandle(CrtImplementation.LanguageSupport* support, Exception innerException)
	{
		try
		{
			// Same last-user rule as OnAppDomainUnload, but there is no UnloadRequested or
			// ExitHandled gate here.
			bool lastUser = Interlocked.Decrement(ref UserCount) == 0;
			RunAppExitCallback();
			if (lastUser)
			{
				RunLastUserCleanup();
			}
		}
		catch (Exception exception)
		{
			ReportNestedException(innerException, exception);
		}
		catch
		{
			// This untyped catch covers throws that are not Exception objects, so there is no
			// second exception to pass.
			ReportNestedException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void StartManagedRun(CrtImplementation.LanguageSupport* support)
	{
		// Records whether UserCount was incremented, so a failure before that point does not
		// decrement it.
		bool registered = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleMessage((HandleSlot*)support, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The increment sits in the finally of an empty constrained try, so a thread abort
				// cannot land between counting the user and setting registered. The catch blocks
				// release the count only when registered is true, which keeps UserCount balanced.
				Interlocked.Increment(ref UserCount);
				registered = true;
			}
			// If InitializeModule throws, the message set above is reported, unless
			// InitializeModule stored a newer message in the same slot.
			InitializeModule(support);
		}
		catch (Exception exception)
		{
			if (registered)
			{
				ReleaseUnloadHandle(support, exception);
			}
			// GetHandleMessage returns the most recently stored stage message, so the failure
			// names the last stage that started.
			ThrowModuleLoadFailure(GetHandleMessage((HandleSlot*)support), exception);
		}
		catch
		{
			if (registered)
			{
				ReleaseUnloadHandle(support, null);
			}
			ThrowModuleLoadFailure(GetHandleMessage((HandleSlot*)support), null);
		}
	}

	/// <summary>
	/// Returns the same pointer so calls can be chained. The slot is the first pointer-sized word
	/// of support.
	/// </summary>
	internal static unsafe CrtImplementation.LanguageSupport* AllocateHandleSlot(CrtImplementation.LanguageSupport* support)
	{
		AllocHandleSlot((HandleSlot*)support);
		return support;
	}

	internal static unsafe void FreeHandleSlotPointer(CrtImplementation.LanguageSupport* support)
	{
		FreeHandleSlot((HandleSlot*)support);
	}

	/// <summary>
	/// Stores a new normal GCHandle with a null target in the first pointer-sized word of the slot.
	/// SetHandleMessage fills in the target later, and FreeHandleSlot releases the handle.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe HandleSlot* AllocHandleSlot(HandleSlot* slot)
	{
		*(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		return slot;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeHandleSlot(HandleSlot* slot)
	{
		// The word is zeroed after Free, and GCHandle.FromIntPtr throws on a zero pointer, so a
		// second FreeHandleSlot on the same slot throws instead of freeing again.
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		handle.Free();
		*(IntPtr*)slot = IntPtr.Zero;
	}

	[DebuggerStepThrough]
	internal static unsafe HandleSlot* SetHandleMessage(HandleSlot* slot, string message)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		// Replaces the target, so the slot no longer references the previous message.
		handle.Target = message;
		return slot;
	}

	internal static unsafe string GetHandleMessage(HandleSlot* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		// Casts back to string. Until SetHandleMessage runs, the target is null and null is
		// returned.
		return (string)handle.Target;
	}

	internal static unsafe void RegisterAtExitCallback()
	{
		// Registers FreeExitTable in the app-domain exit list, so it runs when that list is
		// processed.
		_atexit_m_appdomain(&FreeExitTable);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureExitTable()
	{
		// The exit table is set up only on first use. The second check reports whether CreateExitTable
		// succeeded.
		if (!HasExitTable())
		{
			CreateExitTable();
		}
		return HasExitTable();
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		// Returns 1 only when the exit table exists. A 0 result leaves the list pointers and size
		// unchanged.
		if (EnsureExitTable())
		{
			// 128 bytes for 32 entries gives 4 bytes per entry, and begin equal to end marks an
			// empty list. AllocHGlobal does not zero the block.
			IntPtr memory = Marshal.AllocHGlobal(128);
			__onexitbegin_m = memory.ToPointer();
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when EnsureExitTable fails and no block is
		// allocated.
		if (EnsureExitTable())
		{
			IntPtr memory = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = memory.ToPointer();
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// Zeroes the first int of the table before SetExitSlotObject stores value, so
	/// GetExitSlotObject reads 0 until then.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe void InitExitSlot(ExitTable* table, object value)
	{
		*(int*)table = 0;
		SetExitSlotObject(table, value);
	}

	[DebuggerStepThrough]
	internal static unsafe ValueType GetExitSlotObject(ExitTable* table)
	{
		// Only 4 bytes are read as the handle. A value of 0 means empty and gives null; any other
		// value is returned as a GCHandle boxed as ValueType.
		int handle = *(int*)table;
		if (handle != 0)
		{
			return GCHandle.FromIntPtr(new IntPtr(handle));
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(CrtImplementation.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The incoming pointer value is treated as a method metadata token and resolved within the
	/// module of CrtImplementation.ThisModule. The resolved method's entry pointer is returned in
	/// its place.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		ModuleHandle module = GetThisModuleHandle();
		RuntimeMethodHandle method = module.ResolveMethodHandle((int)(void*)methodToken);
		IntPtr pointer = method.GetFunctionPointer();
		return (delegate*<void*>)pointer.ToPointer();
	}

	internal static unsafe sbyte* GetLogicErrorMessage(std.logic_error* error)
	{
		// Reads the NativeString stored 12 bytes into the error object and returns its characters.
		// GetRuntimeErrorMessage uses the same offset.
		return GetNativeStringChars((NativeString*)((byte*)error + 12));
	}

	internal static unsafe sbyte* GetRuntimeErrorMessage(std.runtime_error* error)
	{
		return GetNativeStringChars((NativeString*)((byte*)error + 12));
	}

	internal static unsafe void DestroyBadWeakPtr(boost.bad_weak_ptr* error)
	{
		// Destruction goes through the std.exception destructor via a pointer cast.
		DestroyException((std.exception*)error);
	}

	internal static unsafe IApplicationDelegate* PassThroughAppDelegate(IApplicationDelegate* target, IApplicationDelegate* source)
	{
		// Returns target unchanged without reading source. PassThroughUIProxy behaves the same
		// way.
		return target;
	}

	internal static unsafe IUserInterfaceProxy* PassThroughUIProxy(IUserInterfaceProxy* target, IUserInterfaceProxy* source)
	{
		return target;
	}

	/// <summary>
	/// Same slot pattern as AllocHandleSlot, but the target is later an IOperationsManager stored
	/// with SetOperationsManager.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe OperationsHandle* AllocOperationsHandle(OperationsHandle* slot)
	{
		*(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		return slot;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeOperationsHandle(OperationsHandle* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		handle.Free();
		*(IntPtr*)slot = IntPtr.Zero;
	}

	[DebuggerStepThrough]
	internal static unsafe OperationsHandle* SetOperationsManager(OperationsHandle* slot, IOperationsManager manager)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		handle.Target = manager;
		return slot;
	}

	/// <summary>
	/// Returns null until SetOperationsManager has run.
	/// </summary>
	internal static unsafe IOperationsManager GetOperationsManager(OperationsHandle* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		return (IOperationsManager)handle.Target;
	}

	internal static unsafe NativeStringBuffer* PassThroughStringBuffer(NativeStringBuffer* buffer)
	{
		return buffer;
	}

	/// <summary>
	/// The pointer is nulled first so AssignStringHolder starts from an empty holder.
	/// </summary>
	internal static unsafe NativeStringBuffer2* InitStringHolder(NativeStringBuffer2* holder, sbyte* str)
	{
		*(sbyte**)holder = null;
		AssignStringHolder(holder, str);
		return holder;
	}

	internal static unsafe void DestroyStringHolder(NativeStringBuffer2* holder)
	{
		ReleaseStringHolder(holder);
	}

	internal static unsafe sbyte* GetStringHolderChars(NativeStringBuffer2* holder)
	{
		// The holder's first word is its character pointer, which is null when the holder is
		// empty.
		return *(sbyte**)holder;
	}

	internal static unsafe NativeStringBuffer2* AssignStringHolder(NativeStringBuffer2* holder, sbyte* str)
	{
		if (str != null)
		{
			// The size includes the terminating zero. For example, "abc" gives 3 + 1 = 4 bytes,
			// reserved by AllocateBuffer and then copied.
			uint size = GetStringLength(str) + 1u;
			// AllocateBuffer receives true as its second argument. Afterwards the holder's first
			// word points at the buffer that CopyMemory fills with size bytes.
			AllocateBuffer(holder, true, size);
			CopyMemory(*(sbyte**)holder, size, str);
		}
		else
		{
			// A null source string goes to ResetBuffer instead of being copied.
			ResetBuffer(holder);
		}
		return holder;
	}

	/// <summary>
	/// Sets bit 8 of the byte 6 bytes before str, which is offset 2 in the 8-byte header. After
	/// that, IncrementStringRefCount and DecrementStringRefCount leave the count alone, and
	/// IsStringBufferShared reports the buffer as shared. A null str is ignored.
	/// </summary>
	internal static unsafe void MarkStringBufferPersistent(NativeStringBuffer* buffer, sbyte* str)
	{
		if (str != null)
		{
			*((byte*)str - 8 + 2) |= 8;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ReserveStringBuffer(NativeStringBuffer* buffer, sbyte** str, uint elements)
	{
		// Forwards to the four-argument overload with false as the last argument.
		return ReserveStringBuffer(buffer, str, elements, false);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasStringBufferChars(NativeStringBuffer* buffer, sbyte* str)
	{
		// Only the character pointer is tested; buffer is not read.
		return str != null;
	}

	/// <summary>
	/// The count is the unsigned 16-bit value in the first two header bytes, 8 bytes before str.
	/// Example: a count of 3 becomes 2, and 2 is returned. A null or flagged buffer returns 0 and
	/// is left unchanged.
	/// </summary>
	internal static unsafe int DecrementStringRefCount(NativeStringBuffer* buffer, sbyte* str)
	{
		int count = 0;
		if (str != null && (*((byte*)str - 8 + 2) & 8) == 0)
		{
			ushort* refCount = (ushort*)((byte*)str - 8);
			*refCount = (ushort)(*refCount - 1);
			count = *refCount;
		}
		return count;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsStringBufferShared(NativeStringBuffer* buffer, sbyte* str)
	{
		bool shared = false;
		if (str != null)
		{
			ushort refCount = *(ushort*)((byte*)str - 8);
			// The buffer counts as shared when more than one holder counts it or when the header
			// flag bit is set. A count of 1 with the flag set still returns true.
			shared = refCount > 1 || (*((byte*)str - 8 + 2) & 8) != 0;
		}
		return shared;
	}

	/// <summary>
	/// Returns a byte count covering newElements plus a terminator. Trace: newElements 100 and
	/// existingBytes 20 give required 101, and capacity goes 20, 32, 64, 128, so 128 is returned.
	/// With existingBytes 0, exactly 101 is returned. At 4096 or above, capacity grows in 4096-byte
	/// steps: 5000 with required 9001 gives 9096.
	/// </summary>
	internal static unsafe uint GrowStringCapacity(NativeStringBuffer* buffer, uint newElements, uint existingBytes)
	{
		uint required = newElements + 1u;
		if (existingBytes == 0u)
		{
			return required;
		}
		uint capacity = existingBytes;
		while (required > capacity)
		{
			if (capacity < 32u)
			{
				capacity = 32u;
			}
			else if (capacity < 4096u)
			{
				capacity <<= 1;
			}
			else
			{
				capacity += 4096u;
			}
		}
		return capacity;
	}

	/// <summary>
	/// Copy construction shares the source's characters rather than duplicating them. The count is
	/// raised unless the header flag bit is set, and both holders then point at the same buffer.
	/// </summary>
	[SpecialName]
	internal static unsafe NativeStringBuffer2* InitStringHolder(NativeStringBuffer2* holder, NativeStringBuffer2* source)
	{
		*(sbyte**)holder = null;
		sbyte* chars = *(sbyte**)source;
		if (chars != null && (*((byte*)chars - 8 + 2) & 8) == 0)
		{
			*(ushort*)((byte*)chars - 8) += 1;
		}
		*(sbyte**)holder = *(sbyte**)source;
		return holder;
	}

	internal static unsafe NativeStringBuffer2* InitStringHolder(NativeStringBuffer2* holder)
	{
		*(sbyte**)holder = null;
		// ClearStringHolder runs on a holder whose pointer was nulled just before.
		ClearStringHolder(holder);
		return holder;
	}

	/// <summary>
	/// Mirrors DecrementStringRefCount: a count of 2 becomes 3, and 3 is returned. A null or
	/// flagged buffer returns 0 and stays unchanged.
	/// </summary>
	internal static unsafe int IncrementStringRefCount(NativeStringBuffer* buffer, sbyte* str)
	{
		int count = 0;
		if (str != null && (*((byte*)str - 8 + 2) & 8) == 0)
		{
			ushort* refCount = (ushort*)((byte*)str - 8);
			*refCount = (ushort)(*refCount + 1);
			count = *refCount;
		}
		return count;
	}

	internal static unsafe NativeStringBuffer2* AssignStringHolder(NativeStringBuffer2* holder, NativeStringBuffer2* rhs)
	{
		// The current buffer is released first. Then rhs's pointer is stored, with its count
		// raised unless the header flag bit is set.
		ReleaseStringHolder(holder);
		sbyte* chars = *(sbyte**)rhs;
		if (chars != null && (*((byte*)chars - 8 + 2) & 8) == 0)
		{
			*(ushort*)((byte*)chars - 8) += 1;
		}
		*(sbyte**)holder = *(sbyte**)rhs;
		return holder;
	}

	internal static unsafe void* DestroyStringHolderWithFlag(NativeStringBuffer2* holder, uint flags)
	{
		ReleaseStringHolder(holder);
		if ((flags & 1u) != 0u)
		{
			@delete(holder);
		}
		return holder;
	}

	internal static unsafe HWND__* GetSalesTaxCodeWizardHandle(SalesTaxCodeWizardModel* model)
	{
		// The model keeps a GCHandle word 4 bytes in. Its target is the
		// SalesTaxCodeWizardController that supplies the window handle.
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)((byte*)model + 4));
		return ((SalesTaxCodeWizardController)handle.Target).GetHandle();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HandleWizardNotification(SalesTaxCodeWizardModel* model, sbyte* szSchema, sbyte* szXMLData)
	{
		// Both texts are copied into managed strings and passed by ref. Any change
		// HandleNotification makes to them stays in these locals and does not reach the native
		// caller.
		string schema = new string(szSchema);
		string xmlData = new string(szXMLData);
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)((byte*)model + 4));
		return ((SalesTaxCodeWizardController)handle.Target).HandleNotification(ref schema, ref xmlData);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DisplayWizardError(SalesTaxCodeWizardModel* model, sbyte* szErrorText)
	{
		// Follows the same pattern as HandleWizardNotification, for the error text.
		string errorText = new string(szErrorText);
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)((byte*)model + 4));
		return ((SalesTaxCodeWizardController)handle.Target).DisplayError(ref errorText);
	}

	/// <summary>
	/// Unlike AllocHandleSlot, the handle is created already holding controller, which keeps it
	/// reachable until FreeWizardHandle runs.
	/// </summary>
	internal static unsafe WizardHandle* AllocWizardHandle(WizardHandle* slot, SalesTaxCodeWizardController controller)
	{
		*(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(controller));
		return slot;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeWizardHandle(WizardHandle* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		handle.Free();
		*(IntPtr*)slot = IntPtr.Zero;
	}

	[DebuggerStepThrough]
	internal static unsafe WizardHandle* SetWizardController(WizardHandle* slot, SalesTaxCodeWizardController controller)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		handle.Target = controller;
		return slot;
	}

	internal static unsafe SalesTaxCodeWizardController GetWizardController(WizardHandle* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		return (SalesTaxCodeWizardController)handle.Target;
	}

	/// <summary>
	/// Gives the same result as GetWizardController.
	/// </summary>
	internal static unsafe SalesTaxCodeWizardController GetWizardControllerTarget(WizardHandle* slot)
	{
		GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
		return (SalesTaxCodeWizardController)handle.Target;
	}

	/// <summary>
	/// The metadata is copied into a managed string. The IntPtr returned by LaunchUI on the agent
	/// instance is handed back as a native window handle pointer.
	/// </summary>
	internal static unsafe HWND__* LaunchTaxCenterUI(sbyte* pszMetaData)
	{
		string metaData = new string(pszMetaData);
		IntPtr window = TaxCenterAgent.GetInstance().LaunchUI(metaData);
		return (HWND__*)window.ToPointer();
	}

	internal static unsafe IUserInterfaceProxy* CreateUserInterfaceProxy(IApplicationDelegate* pApplicationDelegate)
	{
		// The model takes 8 bytes. If ConstructWizardModel throws, constructed stays false and the
		// finally block frees the raw memory. If the allocation returns null, the constructor is
		// skipped and null is returned as the proxy.
		SalesTaxCodeWizardModel* memory = (SalesTaxCodeWizardModel*)AllocateMemory(8u);
		SalesTaxCodeWizardModel* model = null;
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				model = ConstructWizardModel(memory, pApplicationDelegate);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				@delete(memory);
			}
		}
		return (IUserInterfaceProxy*)model;
	}

	/// <summary>
	/// The message is copied into a managed string, and the agent's int result is returned
	/// unchanged.
	/// </summary>
	internal static unsafe int HandleTaxCenterNotification(sbyte* pszMessage)
	{
		string message = new string(pszMessage);
		return TaxCenterAgent.GetInstance().HandleNotification(message);
	}
}
