/*
 * Command response whose correlationId is later used to poll that command's status.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Responses
{
    public class Response
    {
        [JsonProperty("correlationId")] public Guid CorrelationId { get; set; }
    }
}
