/*
 * Revit external command that shows the add-in's main window. It resolves IMainWindow from the
 * service provider held by Extension.Instance and calls Show, returning Failed when no provider
 * has been set.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Addin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ShowMainWindowCommand : IExternalCommand
    {

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements
        )
        {
            if (Extension.Instance.ServiceProvider is null) return Result.Failed;
            Extension.Instance.ServiceProvider.GetRequiredService<IMainWindow>().Show();
            return Result.Succeeded;
        }
    }
}
