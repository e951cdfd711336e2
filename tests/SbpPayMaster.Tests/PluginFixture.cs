using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using FrontHost;
using LormeDor.Front.Plugin.SbpPayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Models;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SbpPayMaster.Tests
{
    /// <summary>
    /// Binds the fixture to the collection name, so xUnit creates one PluginFixture for every class
    /// marked [Collection("Plugin")] and disposes of it after the last of them.
    /// </summary>
    [CollectionDefinition("Plugin", DisableParallelization = true)]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }

    public class RecordingViewManager : IViewManager
    {
        /// <summary>
        /// Only the message text is kept; titles are dropped.
        /// </summary>
        public readonly List<string> Popups = new List<string>();
        /// <summary>The cashier's answer to a yes/no/cancel popup: null cancels.</summary>
        public bool? Answer;
        public void ShowOkPopup(string title, string message) => Popups.Add(message);
        public bool? ShowYesNoCancelPopup(string title, string message)
        {
            Popups.Add(message);
            return Answer;
        }
    }

    /// <summary>
    /// One main-terminal host with the plug-in loaded as FrontHost loads it, and the two service
    /// stand-ins on loopback. The plug-in's settings and statics are process-wide, so every test
    /// shares this one.
    /// </summary>
    public class PluginFixture : IDisposable
    {
        /// <summary>
        /// Listed among the forced payment type ids but given to no host, so the plug-in cannot
        /// find it at start.
        /// </summary>
        public static readonly Guid UnknownTypeId = Guid.NewGuid();
        public readonly PaymentType Cash = new PaymentType(Guid.NewGuid(), "Cash");
        public readonly PaymentType Bonus = new PaymentType(Guid.NewGuid(), "Bonus");
        /// <summary>
        /// The only type made with the payment-system key "SPB PayMaster" as its third argument;
        /// RuleTests shows that a host without it makes the plug-in shut down.
        /// </summary>
        public readonly PaymentType Sbp = new PaymentType(Guid.NewGuid(), "SBP", "SPB PayMaster");
        /// <summary>
        /// Shared by every host the fixture makes, so popups and the cashier's Answer carry over
        /// between tests unless they are cleared or reset.
        /// </summary>
        public readonly RecordingViewManager ViewManager = new RecordingViewManager();
        public readonly string GatewayUrl = $"http://127.0.0.1:{FreePort()}";
        public readonly string TransportUrl = $"http://127.0.0.1:{FreePort()}";
        public readonly WebApplication Gateway;
        public readonly WebApplication Transport;
        public readonly PosHost Host;
        private readonly HttpClient _http = new HttpClient();

        public PluginFixture()
        {
            Gateway = PayMasterServer.Gateway.Build(GatewayUrl, "75001", "test-secret");
            Gateway.StartAsync().Wait();
            Transport = TransportServer.TransportApi.Build(TransportUrl, "test-login");
            Transport.StartAsync().Wait();

            var settings = Settings.Default;
            settings["baseUrl"] = GatewayUrl;
            settings["posId"] = "75001";
            settings["secretKey"] = "test-secret";
            // Two seconds serves both as the gateway client's request timeout and as the plug-in
            // timer's poll interval in these tests.
            settings["requestsTimeOut"] = 2;
            settings["removePrepays"] = true;
            settings["closeDeliveryOrder"] = true;
            settings["iikoUserPin"] = "1111";
            settings["qrLocation"] = "BeforeFooter";
            // Padding and case are deliberate: the bill test expects "large" and "ultra" on the QR
            // element.
            settings["qrSize"] = " Large ";
            settings["qrCorrection"] = "ULTRA";
            // A valid id, an unparsable string, the empty Guid and an id of no host's type:
            // RuleTests expects an error for the second and the fourth only, with Bonus kept.
            settings["forcedPaymentsTypesIds"] = new StringCollection
            {
                Bonus.Id.ToString(), "not-a-guid", Guid.Empty.ToString(), UnknownTypeId.ToString()
            };
            settings["transportApiKey"] = "test-login";
            settings["transportBaseUrl"] = TransportUrl;
            settings["transportOganisationId"] = Guid.NewGuid();

            // Created and loaded last, once all the settings are set.
            Host = NewHost(true, Cash, Bonus, Sbp);
            Host.Load<SbpPayMasterPlugin>();
        }

        /// <summary>
        /// The PIN matches the iikoUserPin setting; the host's output is discarded.
        /// </summary>
        public PosHost NewHost(bool isMainTerminal, params PaymentType[] paymentTypes) =>
            new PosHost(paymentTypes, "1111", isMainTerminal, "Test company", "Test terminals")
                { Output = TextWriter.Null, ViewManager = ViewManager };

        /// <summary>
        /// Gets a free port by binding port 0 on loopback, reading the port the system assigned and
        /// releasing it for the server to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A server of the test's own on loopback, for answers that the stand-ins never give.</summary>
        public static WebApplication Serve(Action<WebApplication> map, out string url)
        {
            // Each call takes a fresh port; map adds the test's endpoints before the server
            // starts, and StartAsync is waited on, so the address answers when Serve returns.
            // Callers stop the server themselves.
            url = $"http://127.0.0.1:{FreePort()}";
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            map(app);
            app.StartAsync().Wait();
            return app;
        }

        /// <summary>A gateway client for the given address, with the given request timeout.</summary>
        public PayMasterApiClient GatewayClient(string url, int timeoutSeconds)
        {
            // The client reads both settings when constructed, so they are changed only around the
            // constructor and set back to the fixture's values in finally, which leaves the
            // returned client pointed at url.
            Settings.Default["baseUrl"] = url;
            Settings.Default["requestsTimeOut"] = timeoutSeconds;
            try
            {
                return new PayMasterApiClient();
            }
            finally
            {
                Settings.Default["baseUrl"] = GatewayUrl;
                Settings.Default["requestsTimeOut"] = 2;
            }
        }

        public PosOrder Order(decimal sum, OrderServiceTypes serviceType, params (PaymentType Type, decimal Sum)[] payments)
        {
            // Creates the order on the shared host and adds each (type, sum) payment in the order
            // given.
            var order = Host.CreateOrder(sum, serviceType);
            foreach (var payment in payments)
            {
                Host.AddPayment(order, payment.Type, payment.Sum);
            }
            return order;
        }

        /// <summary>
        /// Single fails unless exactly one bill handler is subscribed on the shared host.
        /// </summary>
        public BillCheque Bill(PosOrder order) => Host.PrintBill(order).Single();

        /// <summary>
        /// The plug-in keeps its invoice record as JSON in the order's external data under its
        /// PluginName; the result is null when there is none, for example before billing or after
        /// the record is dropped.
        /// </summary>
        public OrderToCheck Record(PosOrder order) =>
            order.ExternalData.TryGetValue(SbpPayMasterPlugin.PluginName, out var data) ? JsonConvert.DeserializeObject<OrderToCheck>(data) : null;

        /// <summary>The customer opens the payment link (pay) or lets the invoice end unpaid (decline).</summary>
        public void Customer(string action, PosOrder order) =>
            _http.GetAsync($"{GatewayUrl}/{action}/{Record(order).InvoiceNumber}").Result.EnsureSuccessStatusCode();

        /// <summary>A service delivery billed, paid at the gateway and booked by the timer.</summary>
        public PosOrder PaidOrder(decimal sum)
        {
            // A service delivery is used, since the bill tests show that a table order gets no QR
            // and no record.
            var order = Order(sum, OrderServiceTypes.DeliveryService);
            Bill(order);
            Customer("pay", order);
            // The plug-in's timer closes the order, so this waits up to the default 30 seconds.
            WaitFor(() => order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed);
            return order;
        }

        public List<string> MessagesDuring(Action action)
        {
            // Assumes Host.Messages only grows: everything past the count taken before the action
            // was written during it, by the action or by the timer meanwhile.
            int before = Host.Messages.Count;
            action();
            return Host.Messages.Skip(before).ToList();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms until the condition holds or the deadline passes, then asserts
            // once more, so a condition that turns true at the last moment still passes.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "condition not met in time");
        }

        public void Dispose()
        {
            Host.Unload();
            Gateway.StopAsync().Wait();
            Transport.StopAsync().Wait();
        }
    }
}
