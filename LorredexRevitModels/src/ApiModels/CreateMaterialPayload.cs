/*
 * Describes one material to create: its quantity type, its colour and a list of category names
 * that starts empty.
 */
using System.Collections.Generic;

namespace Lorredex.Revit.Models.ApiModels
{
    public class CreateMaterialPayload
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string QuantityType { get; set; }
        public string ColorHex { get; set; }
        public List<string> CategoryNames { get; set; } = new List<string>();
    }
}
