// Plays the native host that loads the bridge, which these machines lack: it calls the bridge's
// entry points with its own input, as the host does, and prints what each gives back.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Intuit.FenriVex.UI.InterOpUtils;

internal static unsafe class Program
{
    /// <summary>
    /// Windows Forms windows and the message loop that Application.Run starts need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Console.WriteLine("Module started: {0}", Module1.IsStartupComplete());
        // The bridge hands back a native window pointer, and Control.FromHandle finds the managed
        // Form that owns that handle in this process, so the window can be shown and run here.
        HWND__* taxCenter = Module1.LaunchTaxCenterUI(Ansi("company=Example Trading Ltd;period=2026-11"));
        Form taxCenterWindow = (Form)Control.FromHandle(new IntPtr(taxCenter));
        taxCenterWindow.Show();
        Console.WriteLine("LaunchTaxCenterUI: window 0x{0:x} \"{1}\"", (long)taxCenter, taxCenterWindow.Text);
        Console.WriteLine("HandleTaxCenterNotification: {0}", Module1.HandleTaxCenterNotification(Ansi("GST return filed")));

        // The application delegate is the host's own object; the bridge only stores its address.
        IApplicationDelegate* appDelegate = (IApplicationDelegate*)Marshal.AllocHGlobal(8);
        // The proxy that comes back is used as the wizard model; ConstructWizardModel puts the
        // handle to its wizard controller 4 bytes in.
        SalesTaxCodeWizardModel* model = (SalesTaxCodeWizardModel*)Module1.CreateUserInterfaceProxy(appDelegate);
        HWND__* wizard = Module1.GetSalesTaxCodeWizardHandle(model);
        Control.FromHandle(new IntPtr(wizard)).Show();
        Console.WriteLine("GetSalesTaxCodeWizardHandle: window 0x{0:x}", (long)wizard);
        Console.WriteLine("HandleWizardNotification: {0}", Module1.HandleWizardNotification(model, Ansi("TaxCode.xsd"), Ansi("<TaxCode Name=\"GST\" Rate=\"15\"/>")));
        Console.WriteLine("DisplayWizardError: {0}", Module1.DisplayWizardError(model, Ansi("The tax rate must be below 100%.")));

        // The slot gets IntPtr.Size bytes, room for the one pointer-sized handle that
        // AllocOperationsHandle fills and SetOperationsManager points at the manager.
        OperationsHandle* operations = (OperationsHandle*)Marshal.AllocHGlobal(IntPtr.Size);
        Module1.SetOperationsManager(Module1.AllocOperationsHandle(operations), new OperationsManager());
        Module1.GetOperationsManager(operations).DBG_WARNING_MSG("rate {0} looks high", new object[] { 15 });
        Console.WriteLine("DBG_WARNING_MSG through the operations handle: returned");
        Module1.FreeOperationsHandle(operations);

        Console.WriteLine("Close the Tax Center window to release the wizard and unload.");
        // Application.Run blocks until the Tax Center window closes and pumps messages for the
        // wizard window meanwhile, so the release steps below wait for that close.
        Application.Run(taxCenterWindow);

        // The order matters: the controller is disposed and its handle freed while the model is
        // still allocated, because the slot lives inside the model that @delete then frees.
        WizardHandle* slot = (WizardHandle*)((byte*)model + 4);
        Module1.GetWizardController(slot).Dispose();
        Module1.FreeWizardHandle(slot);
        Module1.@delete(model);
        Console.WriteLine("Wizard released");
        Module1.OnAppDomainUnload(null, EventArgs.Empty);
        Console.WriteLine("Unload: exit callbacks ran, module users left: {0}", Module1.UserCount);
    }

    /// <summary>
    /// Copies the text into unmanaged memory as ANSI bytes with a terminator, the form in which the
    /// host passes strings.
    /// </summary>
    private static sbyte* Ansi(string text)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(text);
    }
}
