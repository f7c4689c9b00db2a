namespace Lorredex.Revit.Models
{
    /// <summary>
    /// Runtime settings shared across the add-in.
    /// </summary>
    public interface IGlobalStore
    {
        /// <summary>
        /// determines wether web app is in debug, i.e. connecting to a local dev env
        /// </summary>
        bool WebAppIsDebug { get; }

        /// <summary>
        /// string used to overwrite the web app url given in the constant provider
        /// </summary>
        string WebAppUrlOverwrite { get; }

        /// <summary>
        /// dialog width of the revit window
        /// </summary>
        int DialogWidth { get; set; }

        /// <summary>
        /// dialog height of the revit window
        /// </summary>
        int DialogHeight { get; set; }
    }
}
