/*
 * Body of the delivery close request: the organization id from the base class plus the delivery
 * id, sent as orderId.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests
{
    public class CloseOrderRequest : Request
    {
        [JsonProperty("orderId")] public Guid OrderId { get; set; }

        public CloseOrderRequest(Guid organizationId, Guid orderId) :
            base(organizationId)
        {
            OrderId = orderId;
        }
    }
}
