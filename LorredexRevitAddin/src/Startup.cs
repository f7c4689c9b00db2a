/*
 * Revit's entry point for the add-in: startup hands the application to the shared Extension, and
 * shutdown reports success without doing anything.
 */
using System.Windows;
using System.Windows.Interop;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Lorredex.Revit.Addin
{
    public class Startup : IExternalApplication
    {
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // The first read of Instance creates the single Extension, whose Boot adds the ribbon
            // button and the Idling handler.
            if (!Extension.Instance.Boot(application))
            {
                return Result.Failed;
            }
            return Result.Succeeded;
        }

    }
}
