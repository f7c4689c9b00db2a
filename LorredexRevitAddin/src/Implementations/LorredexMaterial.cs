/*
 * Plain settable data holder for ILorredexMaterial: an id, a name, a quantity type and a colour
 * hex string.
 */
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Addin.Implementations
{
    public class LorredexMaterial : ILorredexMaterial
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string QuantityType { get; set; }
        public string ColorHex { get; set; }
    }
}
