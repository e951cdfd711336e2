/*
 * Base body carrying the organization id as organizationId, shared by the close and status
 * requests.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests
{
    public class Request
    {
        [JsonProperty("organizationId")] public Guid OrganizationId { get; set; }

        public Request(Guid organizationId)
        {
            OrganizationId = organizationId;
        }
    }
}
