/*
 * Checks Module1's start and unload bookkeeping: that static start-up finished and armed the
 * unload, that an unload runs the app-domain exit list newest first and only once, and which
 * native reasons and flags make IsNativeRuntimeUnloading and ShouldRunManagedExit true. The tests
 * change the module's shared static fields, so the last one saves the values it moves and restores
 * them.
 */
using System.Collections.Generic;
using Xunit;

public unsafe class ModuleStartTests
{
    /// <summary>
    /// Each callback appends its tag, so the list records the order in which the exit list ran
    /// them.
    /// </summary>
    private static readonly List<int> m_ran = new List<int>();

    private static void Ran0() { m_ran.Add(0); }
    private static void Ran1() { m_ran.Add(1); }

    [Fact]
    public void StartCompletesAndArmsTheUnload()
    {
        Assert.True(Module1.IsStartupComplete());
        // InitializeModule sets this to 1 once the unload handler is registered.
        Assert.NotEqual(0, Module1.UnloadRequested);
    }

    [Fact]
    public void UnloadRunsTheExitCallbacksOnceNewestFirst()
    {
        // Each append takes sizeof(void*) bytes, two of the list's 4-byte slots in a 64-bit
        // process, so twenty appends may make _atexit_m_appdomain double the list along the way.
        for (int i = 0; i < 20; i++)
        {
            Module1._atexit_m_appdomain(i % 2 == 0 ? &Ran0 : &Ran1);
        }

        Module1.OnAppDomainUnload(null, null);
        // RunExitList leaves the list empty, so the second unload runs nothing and the count stays
        // 20.
        Module1.OnAppDomainUnload(null, null);

        Assert.Equal(20, m_ran.Count);
        // i = 19 is odd and was added last, so Ran1 runs first; i = 0 is added first, runs last
        // and records 0.
        Assert.Equal(1, m_ran[0]);
        Assert.Equal(0, m_ran[19]);
        Assert.False(Module1.HasExitTable());
        Assert.Equal(0, Module1.UserCount);
    }

    [Fact]
    public void NativeRuntimeUnloadingAndManagedExitFollowTheReasons()
    {
        uint dllMain = Module1.__native_dllmain_reason, vcclrit = Module1.__native_vcclrit_reason;
        bool managed = Module1.ManagedInitialized;

        // With the fields as loaded this is expected true; a DllMain reason of 1 or 0 makes it
        // false, 2 makes it true, and it stays true when the other reason becomes 1.
        Assert.True(Module1.IsNativeRuntimeUnloading());
        Module1.__native_dllmain_reason = 1u;
        Assert.False(Module1.IsNativeRuntimeUnloading());
        Module1.__native_dllmain_reason = 0u;
        Assert.False(Module1.IsNativeRuntimeUnloading());
        Module1.__native_dllmain_reason = 2u;
        Assert.True(Module1.IsNativeRuntimeUnloading());
        Module1.__native_vcclrit_reason = 1u;
        Assert.True(Module1.IsNativeRuntimeUnloading());

        // With no DllMain reason, ShouldRunManagedExit is expected false when managed start-up ran
        // and true when it did not; with reason 1 it is true, and false again once native start-up
        // is marked initialized or its state is not uninitialized.
        Module1.__native_dllmain_reason = uint.MaxValue;
        Module1.ManagedInitialized = true;
        Assert.False(Module1.ShouldRunManagedExit());
        Module1.ManagedInitialized = false;
        Assert.True(Module1.ShouldRunManagedExit());
        Module1.ManagedInitialized = true;
        Module1.__native_dllmain_reason = 1u;
        Assert.True(Module1.ShouldRunManagedExit());
        Module1.NativeInitialized = true;
        Assert.False(Module1.ShouldRunManagedExit());
        Module1.NativeInitialized = false;
        Module1.__native_startup_state = (__enative_startup_state)1;
        Assert.False(Module1.ShouldRunManagedExit());

        Module1.__native_startup_state = __enative_startup_state.__uninitialized;
        Module1.__native_dllmain_reason = dllMain;
        Module1.__native_vcclrit_reason = vcclrit;
        Module1.ManagedInitialized = managed;
    }
}
