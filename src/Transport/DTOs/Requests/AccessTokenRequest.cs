/*
 * Request body for getting an access token; the login is sent as the apiLogin JSON field.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests
{
    public class AccessTokenRequest
    {
        [JsonProperty("apiLogin")] public string ApiLogin { get; set; }

        public AccessTokenRequest(string apiLogin)
        {
            ApiLogin = apiLogin;
        }
    }
}
