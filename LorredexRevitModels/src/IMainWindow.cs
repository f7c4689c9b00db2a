/*
 * Declares a window that can be shown, closed, reloaded or checked for visibility.
 */
namespace Lorredex.Revit.Models
{
    public interface IMainWindow
    {
        bool IsVisible { get; }

        void Show();
        void Close();
        void Reload();
    }
}
