/*
 * Payload of the sync action. Systems starts as an empty list, so JSON without a Systems member
 * yields no systems.
 */
using System.Collections.Generic;

using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Addin.Dialogs.PayloadModels
{
    internal class SyncQuantityDerivativeSystemsPayload
    {
        public List<CompleteQuantityDerivativeSystem> Systems { get; set; } = new List<CompleteQuantityDerivativeSystem>();
    }
}
