/*
 * Body of the command status request: the organization id from the base class plus the correlation
 * id returned by an earlier command.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests
{
    public class OrderStatusRequest : Request
    {
        [JsonProperty("correlationId")] public Guid CorrelationId { get; set; }

        public OrderStatusRequest(Guid organizationId, Guid correlationId) :
            base(organizationId)
        {
            CorrelationId = correlationId;
        }
    }
}
