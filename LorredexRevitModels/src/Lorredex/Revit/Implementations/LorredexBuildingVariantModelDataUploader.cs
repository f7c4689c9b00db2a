/*
 * Each call makes a new HttpClient and request and disposes of both when it ends. The body is the
 * whole data object as UTF-8 JSON, and the result is true only for a 2xx status.
 */
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Lorredex.Revit.Implementations
{
    /// <summary>
    /// Sends the model data as JSON by HTTP PUT with the token as a Bearer token.
    /// </summary>
    public class LorredexBuildingVariantModelDataUploader : ILorredexBuildingVariantModelDataUploader
    {
        public bool UploadBuildingVariantModelData(BuildingVariantModelData modelData, string putUrl, string token)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, putUrl))
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(modelData), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Blocks the calling thread until the response arrives; a failed connection or a
                // timeout throws rather than returning false.
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    return response.IsSuccessStatusCode;
                }
            }
        }
    }
}
