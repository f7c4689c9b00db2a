/*
 * Holds quantity units and their categories in id-keyed dictionaries that start empty. A unit
 * names its category by CategoryId, and a category names its parent by ParentCategoryId. A
 * category carries no id of its own; its dictionary key is its id.
 */
using System.Collections.Generic;

namespace Lorredex.Revit.Models.ApiModels
{
    public class CompleteQuantityDerivativeSystem
    {
        public Dictionary<string, QuantityUnit> QuantityUnitsById { get; set; } = new Dictionary<string, QuantityUnit>();
        public Dictionary<string, QuantityUnitCategory> QuantityUnitCategoriesById { get; set; } = new Dictionary<string, QuantityUnitCategory>();
    }

    public class QuantityUnit
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CategoryId { get; set; }
        public string QuantityType { get; set; }
        public string ColorHex { get; set; }
    }

    public class QuantityUnitCategory
    {
        public string Name { get; set; }
        public string ParentCategoryId { get; set; }
    }
}
