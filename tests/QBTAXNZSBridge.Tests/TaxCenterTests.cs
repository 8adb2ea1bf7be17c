/*
 * Checks that the bridge keeps one Tax Center window, which shows its launch metadata and then the
 * notifications that reach it while it is open.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public unsafe class TaxCenterTests
{
    [Fact]
    public void LaunchShowsOneWindowWithTheMetadata()
    {
        Form window = (Form)Control.FromHandle(new IntPtr(Module1.LaunchTaxCenterUI(Native.Ansi("company=Test Ltd"))));

        Assert.True(window.Visible);
        Assert.Equal("company=Test Ltd", ((ListBox)window.Controls[0]).Items[0]);
        // A second launch is expected to reuse the open window, so the handle matches and the
        // first metadata stays in the list.
        Assert.Equal(window.Handle, new IntPtr(Module1.LaunchTaxCenterUI(Native.Ansi("company=Other Ltd"))));
        window.Close();
    }

    [Fact]
    public void NotificationReachesTheOpenWindowOnly()
    {
        Form window = (Form)Control.FromHandle(new IntPtr(Module1.LaunchTaxCenterUI(Native.Ansi("period=2026-11"))));

        Assert.Equal(1, Module1.HandleTaxCenterNotification(Native.Ansi("return filed")));
        Assert.Contains("return filed", ((ListBox)window.Controls[0]).Items.Cast<object>());
        window.Close();
        // Once the window is closed a notification finds no open window and returns 0.
        Assert.Equal(0, Module1.HandleTaxCenterNotification(Native.Ansi("too late")));
    }
}
