/*
 * Talks to the PayMaster HTTP service. Each call builds a request DTO, signs it with SHA-256 over
 * the listed fields plus the secret key, posts it as XML and deserializes the reply into the DTOs
 * above. QR generation and refunds retry with a fresh request number while the service reports an
 * internal error, up to the configured attempt count. Callers block on the async sender through
 * .Result, so each call runs synchronously.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster {
    public class PayMasterApiClient {

        /// <summary>
        /// One Random, shared by all instances, supplies the random part of request numbers.
        /// </summary>
        private static Random _reqRandom = new Random();

        /// <summary>
        /// The configured pos code as text, cut to its first four characters; for example, 123456
        /// becomes 1234.
        /// </summary>
        private static readonly string _posCode = Properties.Settings.Default.posCode.ToString().Length > 4
            ? Properties.Settings.Default.posCode.ToString().Substring(0, 4)
            : Properties.Settings.Default.posCode.ToString();

        private readonly HttpClient _httpClient;
        private readonly string _posId;
        private readonly string _secretKey;

        public PayMasterApiClient() {
            _posId = Properties.Settings.Default.posId;
            _secretKey = Properties.Settings.Default.secretKey;
            _httpClient = new HttpClient {
                BaseAddress = new Uri(Properties.Settings.Default.baseUrl),
                Timeout = TimeSpan.FromSeconds(Properties.Settings.Default.requestsTimeOut)
            };
        }

        public string GenerateQrCode(long orderId, long orderNumber, decimal sum) {
            for (int attempt = 0; attempt < Properties.Settings.Default.requestNumberGenerateAttempts; attempt++) {
                string reqn = CreateRequestNumber(orderNumber);
                // The signature covers posid, the order id, "sbp" and the request number, in that
                // order. orderNumber only feeds the request number.
                string sign = GetHex(_posId + orderId.ToString() + "sbp" + reqn);
                var request = new GenerateQRRequest(reqn, sign, _posId, orderId, sum);
                string response = SendXmlObject(request, "/qpay/ApiService.svc/generate_qr_code").Result;
                // An internal-error dev_message starts the next attempt with a new request number.
                // If every attempt ends this way, or the attempt setting is zero, the method
                // returns null.
                if (response.Contains("<dev_message>internal error</dev_message>")) {
                    continue;
                }
                // A reply containing this message is raised as an attempt to get a QR for a
                // storned order.
                if (response.Contains("Неверный статус заказа")) {
                    throw new Exception("Try get QR for storned order");
                }
                // Any other error comes without the QR element and is raised with its description.
                var qrResponse = XmlSerializeHelper.DeserializeResponse<GenerateQRResponse>(response);
                if (qrResponse.GenerateQrCode == null) {
                    throw new Exception(qrResponse.Retdesc);
                }
                return qrResponse.GenerateQrCode.Qr;
            }
            return null;
        }

        private string CancelQrCode(long orderId, long orderNumber) {
            string reqn = CreateRequestNumber(orderNumber);
            string sign = GetHex(_posId + orderId.ToString() + reqn);
            var request = new CancelOrderRequest(reqn, sign, orderId);
            string response = SendXmlObject(request, "/qpay/ApiService.svc/cancel_order").Result;
            return XmlSerializeHelper.DeserializeResponse<Response>(response).Retdesc;
        }

        public List<Invoices> GetInvocesStatus(List<long> ordersIds) {
            // The request number is the pos code followed by a random value from 1 to 99; for
            // example, 1234 and 42 give 123442.
            string reqn = string.Format("{0}{1}", _posCode, _reqRandom.Next(1, 100));
            string sign = GetHex(_posId + reqn);
            var request = new InvoicesRequest(reqn, sign, _posId, ordersIds);
            string response = SendXmlObject(request, "/qpay/ApiService.svc/get_outinvoices").Result;
            return XmlSerializeHelper.DeserializeResponse<InvoicesResponse>(response).Invoices;
        }

        public bool TryRefundOrderPayment(long orderId, long orderNumber, decimal sum, out string status) {
            status = string.Empty;
            for (int attempt = 0; attempt < Properties.Settings.Default.requestNumberGenerateAttempts; attempt++) {
                string reqn = CreateRequestNumber(orderNumber);
                string sign = GetHex(_posId + orderId.ToString() + reqn);
                var request = new RefundOrderRequest(reqn, sign, _posId, orderId, sum);
                Response response = XmlSerializeHelper.DeserializeResponse<Response>(SendXmlObject(request, "/qpay/ApiService.svc/refund_order").Result);
                status = response.Retdesc;
                // Either of the two internal-error descriptions causes a retry, and any other
                // description ends the loop. Only the exact text success counts as a completed
                // refund.
                if (response.Retdesc != "internal error" && response.Retdesc != "Внутренняя ошибка сервиса") {
                    break;
                }
            }
            return status == "success";
        }

        /// <summary>
        /// Joins the first pos code character, a non-negative random integer, the pos code and the
        /// first four characters of the order number. For example, pos code 1234, random 5678 and
        /// order 987654 give 1567812349876.
        /// </summary>
        private static string CreateRequestNumber(long orderNumber) {
            string number = orderNumber.ToString();
            string numberPart = number.Length > 4 ? number.Substring(0, 4) : number;
            return string.Format("{0}{1}{2}{3}", _posCode[0], _reqRandom.Next(), _posCode, numberPart);
        }

        /// <summary>
        /// Appends the secret key, hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex
        /// characters, two per byte.
        /// </summary>
        private string GetHex(string s) {
            byte[] bytes = Encoding.UTF8.GetBytes(s + _secretKey);
            byte[] hash = SHA256.HashData(bytes);
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) {
                builder.AppendFormat("{0:X2}", b);
            }
            return builder.ToString().ToLower();
        }

        private async Task<string> SendXmlObject<T>(T xmlObjectToSend, string requestUri) {
            string xml = XmlSerializeHelper.SerializeRequest(xmlObjectToSend);
            var content = new StringContent(xml, Encoding.UTF8, "text/xml");
            PluginContext.Log.Info("Request to PayMaster:\n '" + xml + "'");
            HttpResponseMessage response = await _httpClient.PostAsync(requestUri, content);
            // Any non-success status becomes an exception, so callers only ever parse successful
            // bodies.
            if (!response.IsSuccessStatusCode) {
                throw new Exception("Unable to execute POST request:\n" + response?.ToString());
            }
            string result = await response.Content.ReadAsStringAsync();
            PluginContext.Log.Info("Response from PayMaster:\n  '" + result + "'");
            return result;
        }
    }
}
