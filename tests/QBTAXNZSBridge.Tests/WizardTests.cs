/*
 * Checks the sales tax code wizard through its model: the handle is the wizard's window,
 * notifications and errors are added to its list, and releasing the controller disposes that
 * window. Each test makes its own model.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Intuit.FenriVex.UI.SalesTaxCodeWizard;
using Xunit;

public unsafe class WizardTests
{
    private static SalesTaxCodeWizardModel* CreateModel()
    {
        // The 8 fresh bytes stand for the host's application delegate, whose address the model is
        // given.
        return (SalesTaxCodeWizardModel*)Module1.CreateUserInterfaceProxy((IApplicationDelegate*)Marshal.AllocHGlobal(8));
    }

    private static TaxCodeSetupWizard Wizard( SalesTaxCodeWizardModel* model )
    {
        return (TaxCodeSetupWizard)Control.FromHandle(new IntPtr(Module1.GetSalesTaxCodeWizardHandle(model)));
    }

    private static object[] Shown( SalesTaxCodeWizardModel* model )
    {
        // Reads the ListBox that the TaxCodeSetupWizard constructor adds as its only control.
        return ((ListBox)Wizard(model).Controls[0]).Items.Cast<object>().ToArray();
    }

    [Fact]
    public void ProxyHandleIsTheWizardsWindow()
    {
        SalesTaxCodeWizardModel* model = CreateModel();

        Assert.True(Wizard(model).IsHandleCreated);
    }

    [Fact]
    public void NotificationShowsInTheWizard()
    {
        SalesTaxCodeWizardModel* model = CreateModel();

        Assert.True(Module1.HandleWizardNotification(model, Native.Ansi("TaxCode.xsd"), Native.Ansi("<TaxCode Rate=\"15\"/>")));
        // The controller joins schema and data with ": ", so this pair appears as one entry.
        Assert.Equal(new object[] { "TaxCode.xsd: <TaxCode Rate=\"15\"/>" }, Shown(model));
    }

    [Fact]
    public void ErrorShowsInTheWizard()
    {
        SalesTaxCodeWizardModel* model = CreateModel();

        Assert.True(Module1.DisplayWizardError(model, Native.Ansi("Rate too high")));
        // DisplayError prefixes "Error: " and adds the text to the window's list rather than
        // opening a dialog.
        Assert.Equal(new object[] { "Error: Rate too high" }, Shown(model));
    }

    [Fact]
    public void ReleaseDisposesTheWizardOnce()
    {
        SalesTaxCodeWizardModel* model = CreateModel();
        TaxCodeSetupWizard wizard = Wizard(model);
        // ConstructWizardModel stores the controller's handle 4 bytes into the model.
        WizardHandle* slot = (WizardHandle*)((byte*)model + 4);

        Module1.GetWizardController(slot).Dispose();
        Assert.True(wizard.IsDisposed);
        // A second Dispose on the already disposed controller is expected to return normally, and
        // freeing the handle then zeroes the slot.
        Module1.GetWizardController(slot).Dispose();
        Module1.FreeWizardHandle(slot);
        Assert.Equal(IntPtr.Zero, *(IntPtr*)slot);
    }
}
