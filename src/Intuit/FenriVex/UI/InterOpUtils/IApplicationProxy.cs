namespace Intuit.FenriVex.UI.InterOpUtils
{
    /// <summary>
    /// The application side that a managed UI is handed; the wizard controller is one.
    /// </summary>
    internal interface IApplicationProxy
    {
    }
}
