/*
 * Holds a variant id with the URL and token that its upload uses.
 */
namespace Lorredex.Revit.Models.ApiModels
{
    public class UploadBuildingVariantInformation
    {
        public string Id { get; set; }
        public string PutUrl { get; set; }
        public string Token { get; set; }
    }
}
