/*
 * Wraps a JSON-over-HTTP API for closing deliveries and checking command status, authenticated by
 * a bearer token. The constructor sets the base address from settings and fetches a token at once.
 * Every public call goes through the private Request, which posts the serialized body, attaches
 * the token and renews it once on a 401. The public methods block on the task's Result. When the
 * status is not OK, they log the body and return null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Responses;
using Newtonsoft.Json;
using Resto.Front.Api;
using Settings = LormeDor.Front.Plugin.SbpPayMaster.Properties.Settings;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs
{
    public class TransportApiClient
    {
        /// <summary>
        /// Both static values are read from settings once, when the type is first used, so later
        /// settings changes do not reach them.
        /// </summary>
        public static readonly string ApiKey = Settings.Default.transportApiKey;

        public static readonly Guid OrganizationId = Settings.Default.transportOganisationId;

        private string _token;

        private readonly HttpClient _httpClient;

        public TransportApiClient()
        {
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(Settings.Default.transportBaseUrl),
            };
            GetToken();
        }

        /// <summary>
        /// Returns the status code with the raw body and leaves parsing to the caller, so a non-OK
        /// response is not an exception here. The token request is recognized by access_token in
        /// the URL. It gets no Authorization header, and its body, which carries the API login, is
        /// not logged.
        /// </summary>
        private async Task<KeyValuePair<HttpStatusCode, string>> Request<T>(string url, T requestObject, bool isRepeated = false)
        {
            var requestObjectString = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
            var requestContent = new StringContent(requestObjectString, Encoding.UTF8, "application/json");

            if (!url.Contains("access_token"))
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            }

            var response = await _httpClient.PostAsync(url, requestContent);

            if (!url.Contains("access_token"))
            {
                PluginContext.Log.Info(requestObjectString);
            }

            var responseStr = await response.Content.ReadAsStringAsync();

            //Если токен не авторизовался, нового не будет выдавать.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 for an unauthorized login is final and is thrown. Any other 401 is taken
                // as an expired token: a new one is fetched and the call is repeated once. A token
                // request or a repeated call returns its 401 to the caller.
                if (responseStr.Contains($"Login {ApiKey} is not authorized."))
                {
                    throw new Exception($"Login {ApiKey} is not authorized.");
                }

                //Когда истекает токен  - происходит 401 ошибка. Запрашиваем новый токен и делаем фласовый запрос.
                if (!isRepeated && !url.Contains("access_token"))
                {
                    // GetToken throws if renewal fails. Otherwise the call is repeated with
                    // isRepeated set, so at most one retry happens.
                    GetToken();
                    return await Request<T>(url, requestObject, true);
                }
            }

            return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, responseStr);
        }

        private void GetToken()
        {
            // Cleared first, so a failed renewal leaves no old token behind. Any non-OK status
            // throws, which also makes the constructor throw.
            _token = string.Empty;
            var result = Request<AccessTokenRequest>("/api/1/access_token", new AccessTokenRequest(ApiKey)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                _token = JsonConvert.DeserializeObject<AccessToken>(result.Value).Token;
                return;
            }

            throw new Exception("An error occurred while trying to get a _token.");
        }

        /// <summary>
        /// Returns null on any non-OK status, and the caller counts that as a failed poll.
        /// </summary>
        public StatusResponse CheckOrdersStatus(Guid correlationId)
        {
            var result = Request<OrderStatusRequest>("/api/1/commands/status",
                new OrderStatusRequest(OrganizationId, correlationId)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<StatusResponse>(result.Value);
            }

            PluginContext.Log.Warn(result.Value);
            return null;
        }

        public Response CloseDeliveryOrderByID(Guid orderId)
        {
            var result = Request<CloseOrderRequest>(
                "/api/1/deliveries/close",
                new CloseOrderRequest(OrganizationId, orderId)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<Response>(result.Value);
            }

            PluginContext.Log.Warn(result.Value);
            return null;
        }
    }
}
