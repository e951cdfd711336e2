/*
 * Token response; Token holds the bearer value sent on later calls.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Responses
{
    public class AccessToken : Response
    {
        [JsonProperty("token")] public string Token { get; set; }
    }
}
