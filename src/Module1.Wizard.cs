using Intuit.FenriVex.TaxCenter;

internal partial class Module1
{
	/// <summary>
	/// The model's constructor: a handle to a new wizard controller at offset 4.
	/// </summary>
	internal static unsafe SalesTaxCodeWizardModel* ConstructWizardModel(SalesTaxCodeWizardModel* model, IApplicationDelegate* appDelegate)
	{
		AllocWizardHandle((WizardHandle*)((byte*)model + 4), new SalesTaxCodeWizardController(appDelegate));
		return model;
	}
}
