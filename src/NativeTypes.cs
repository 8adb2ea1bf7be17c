// The bridge's native types. Managed code reaches them only through pointers, so each is an
// empty struct in the namespace its C++ declaration names, except where a field or enum says more.
global using NativeStringBuffer2 = Util.NativeStringBuffer2;

/// <summary>The native host's window handle type.</summary>
public struct HWND__ { }

internal struct IApplicationDelegate { }
internal struct IUserInterfaceProxy { }
internal struct SalesTaxCodeWizardModel { }
internal struct WizardHandle { }
internal struct OperationsHandle { }
internal struct HandleSlot { }
internal struct NativeString { }
internal struct NativeStringBuffer { }
internal struct NativeAllocator { }
internal struct NativeTransferHelper { }
internal struct NativeMoveAssigner { }
internal struct NativeCopyAssigner { }
internal struct _s__ThrowInfo { }
internal struct _EXCEPTION_POINTERS { }

/// <summary>A GCHandle kept as a 4-byte int, as the native layout has it.</summary>
internal struct ExitTable
{
	private int m_handle;
}

internal struct NativeOps
{
	internal struct AssertFunctor { }
	internal struct MessageFunctor { }
	internal enum EventType { }
	internal enum Level { }
}

internal enum __enative_startup_state
{
	__uninitialized
}

namespace Util
{
	internal struct NativeStringBuffer2 { }
	internal struct IMemoryManager { }
}

namespace std
{
	internal struct exception { }
	internal struct logic_error { }
	internal struct runtime_error { }
	internal struct length_error { }
	internal struct _Timevec { }
}

namespace boost
{
	internal struct bad_weak_ptr { }
}

namespace CrtImplementation
{
	/// <summary>The start-up state a mixed module's loader makes: one GCHandle slot.</summary>
	internal struct LanguageSupport
	{
		private System.IntPtr m_handleSlot;
	}

	/// <summary>Names this module to reflection.</summary>
	internal class ThisModule { }
}

namespace CrtImplementation.Progress
{
	internal enum State
	{
		NotStarted
	}
}
