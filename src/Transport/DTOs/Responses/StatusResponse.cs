/*
 * Command status reply: State is checked for Error and InProgress, and Exception carries the
 * message logged on error.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Responses
{
    public class StatusResponse
    {
        [JsonProperty("state")] public string State { get; set; }

        [JsonProperty("exception")] public StatusException Exception { get; set; }
    }

    public class StatusException
    {
        [JsonProperty("message")] public string Message { get; set; }
    }
}
