using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FrontHost;
using LormeDor.Front.Plugin.SbpPayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PayMasterServer;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

namespace SbpPayMaster.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    [Collection("Plugin")]
    public class RuleTests
    {
        private readonly PluginFixture F;

        public RuleTests(PluginFixture fixture)
        {
            F = fixture;
            F.Host.Attach();
        }

        [Fact]
        public void Start_ReportsEachBadForcedIdAndKeepsTheRest()
        {
            // These errors were written when the fixture loaded the plug-in, so the shared host's
            // messages still hold them.
            var errors = F.Host.Messages.Where(m => m.StartsWith("error: Ошибка при попытке проверить тип оплаты")).ToList();

            // Two of the four configured ids give an error, the unparsable one and the unknown
            // one; the empty Guid is left out without one.
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, m => m.Contains("Id(not-a-guid)"));
            Assert.Contains(errors, m => m.Contains($"Id({PluginFixture.UnknownTypeId})"));
            Assert.Contains(F.Bonus.Id, SbpPayMasterPlugin.ForcedPaymentTypesIds);
        }

        [Fact]
        public void Start_OnSecondaryTerminal_RegistersNothing()
        {
            // A host that is not the main terminal: the plug-in still starts and sends its
            // notification but registers no payment system.
            var host = F.NewHost(false, F.Cash, F.Bonus, F.Sbp);
            try
            {
                host.Load<SbpPayMasterPlugin>();

                Assert.Empty(host.PaymentSystems);
                Assert.Contains("notification: PayMaster плагин запущен!", host.Messages);
            }
            finally
            {
                host.Unload();
                F.Host.Attach();
            }
        }

        [Fact]
        public void Start_WithoutBoundPaymentType_ShutsDown()
        {
            // Only Cash is given, so no type carries the payment-system key and the plug-in shuts
            // itself down during Load, leaving no plug-in on the host.
            var host = F.NewHost(true, F.Cash);
            try
            {
                host.Load<SbpPayMasterPlugin>();

                Assert.Equal("Plugin is not configured.", host.ShutdownReason);
                Assert.Contains(host.Messages, m => m.StartsWith("error: Необходимо настроить внешний тип оплаты с типом \"SPB PayMaster API\""));
                Assert.Null(host.Plugin);
                Assert.Empty(host.PaymentSystems);
            }
            finally
            {
                // The static payment type is shared by all tests, so the fixture's type is put
                // back after this failed start.
                SbpPayMasterPlugin.PayMasterPaymentType = F.Sbp;
                F.Host.Attach();
            }
        }

        [Fact]
        public void Bill_RefusesTableStornedAndProcessedOrders()
        {
            // A table order gets neither a QR nor an invoice record.
            var table = F.Order(100, OrderServiceTypes.Common);
            Assert.Null(F.Bill(table).BeforeFooter);
            Assert.Null(F.Record(table));

            var storned = F.Order(100, OrderServiceTypes.DeliveryService, (F.Bonus, 10));
            SbpPayMasterPlugin.StornedOrders.Add(storned.Id);
            Assert.Contains("warning: Невозможно сгенерировать QR для сторнированного заказа", F.MessagesDuring(() => Assert.Null(F.Bill(storned).BeforeFooter)));
            // StornedOrders is static, so the id is removed again and later tests do not see it.
            SbpPayMasterPlugin.StornedOrders.Remove(storned.Id);

            var processed = F.Order(100, OrderServiceTypes.DeliveryService, (F.Cash, 100));
            // Paid by hand before billing, so the order carries processed payments and the bill
            // gets no QR.
            F.Host.Apply(processed, o => F.Host.Pay(o, false));
            Assert.Contains($"warning: В заказе #{processed.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован",
                F.MessagesDuring(() => Assert.Null(F.Bill(processed).BeforeFooter)));
        }

        [Fact]
        public void Bill_KeepsInvoiceNumberForSameSumAndBumps55CounterOnChange()
        {
            // Worked example, with a first invoice of 123: billing again at 300 keeps 123; a Bonus
            // of 100 makes the sum 200 and the number 5500123; a further Bonus of 50 makes it
            // 5501123. The counter after 55 rises by one per change and is always put in front of
            // the first number.
            var order = F.Order(300, OrderServiceTypes.DeliveryService);
            F.Bill(order);
            long first = F.Record(order).InvoiceNumber;
            F.Bill(order);
            // Same sum, same invoice: the second bill reuses the stored record.
            Assert.Equal(first, F.Record(order).InvoiceNumber);

            F.Host.AddPayment(order, F.Bonus, 100);
            var qr = F.Bill(order).BeforeFooter.Descendants("qrcode").Single().Value;
            Assert.Equal(long.Parse("5500" + first), F.Record(order).InvoiceNumber);
            // 300 less the forced Bonus of 100.
            Assert.Equal(200, F.Record(order).OrderResultSum);
            Assert.EndsWith("/pay/5500" + first, qr);

            F.Host.AddPayment(order, F.Bonus, 50);
            F.Bill(order);
            Assert.Equal(long.Parse("5501" + first), F.Record(order).InvoiceNumber);
        }

        [Fact]
        public void Bill_WhenGatewayRefusesSign_ShowsErrorInsteadOfQr()
        {
            var client = SbpPayMasterPlugin.PayMasterClient;
            // PayMasterApiClient reads the secret when constructed, so a new client is made with
            // the wrong one, and the old client is put back in finally.
            Settings.Default["secretKey"] = "wrong-secret";
            try
            {
                SbpPayMasterPlugin.PayMasterClient = new PayMasterApiClient();
                var order = F.Order(100, OrderServiceTypes.DeliveryService);

                Assert.Contains("error: Не удалось сгенерировать QR.\nПовторите печать накладной.",
                    F.MessagesDuring(() => Assert.Null(F.Bill(order).BeforeFooter)));
            }
            finally
            {
                Settings.Default["secretKey"] = "test-secret";
                SbpPayMasterPlugin.PayMasterClient = client;
            }
        }

        [Fact]
        public void SignedInvoice_DropsTracking()
        {
            var order = F.Order(250, OrderServiceTypes.DeliveryService);
            F.Bill(order);

            // decline lets the invoice end unpaid at the gateway; the timer then drops the record
            // without paying or closing the order.
            F.Customer("decline", order);

            PluginFixture.WaitFor(() => F.Record(order) == null);
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void Refund_WithoutOrderIdOrInvoice_AsksForManualRefund()
        {
            var processor = F.Host.PaymentSystems.Single();
            var table = F.Order(100, OrderServiceTypes.Common);
            F.ViewManager.Popups.Clear();

            // No order id at all: the popup asks for a manual refund without an order number.
            processor.ReturnPaymentWithoutOrder(100, null, F.Sbp.Id, null, null, null, F.ViewManager);
            // A table order that was never billed has no invoice; the popup carries its number,
            // and the order is still added to StornedOrders.
            processor.ReturnPayment(100, table.Id, F.Sbp.Id, Guid.NewGuid(), null, null, null, F.ViewManager, null);

            Assert.Collection(F.ViewManager.Popups,
                p => Assert.StartsWith("Ошибка при возврате оплаты по заказу. Необходимо вручную", p),
                p => Assert.StartsWith($"Ошибка при возврате оплаты по заказу({table.Number}). Необходимо вручную", p));
            Assert.Contains(table.Id, SbpPayMasterPlugin.StornedOrders);
        }

        [Fact]
        public void Refund_StillPendingAfterTenPolls_OnCashiersYesPollsOnWithoutRequestingAgain()
        {
            var order = F.Order(100, OrderServiceTypes.DeliveryService);
            F.Bill(order);
            int refunds = 0;
            // Counts every refund request: the first ten get RefundInProcess, and the eleventh and
            // later get success.
            var gateway = PluginFixture.Serve(app => app.MapPost(Gateway.Path + "refund_order",
                () => Reply(++refunds > 10 ? "success" : "RefundInProcess")), out var url);
            var client = SbpPayMasterPlugin.PayMasterClient;
            F.ViewManager.Popups.Clear();
            // The cashier answers yes to the popup; this is reset to null in finally because the
            // view manager is shared.
            F.ViewManager.Answer = true;
            try
            {
                // A client pointed at this test's server with a two-second timeout; the plug-in's
                // own client is put back in finally.
                SbpPayMasterPlugin.PayMasterClient = F.GatewayClient(url, 2);

                F.Host.PaymentSystems.Single().ReturnPayment(100, order.Id, F.Sbp.Id, Guid.NewGuid(), null, null, null, F.ViewManager, null);

                // Ten polls, the cashier's "yes", then one more poll that finds the refund done.
                Assert.Equal(11, refunds);
                Assert.StartsWith($"Ошибка при возврате оплаты по заказу({order.Number}), статус операции \"RefundInProcess\"",
                    Assert.Single(F.ViewManager.Popups));
                Assert.Contains(order.Id, SbpPayMasterPlugin.StornedOrders);
            }
            finally
            {
                F.ViewManager.Answer = null;
                SbpPayMasterPlugin.PayMasterClient = client;
                gateway.StopAsync().Wait();
            }
        }

        [Fact]
        public void LockedOrder_IsRetriedAFewTimes_ThenTheTickGoesOnAndALaterOneBooksIt()
        {
            // Both are billed before either is paid, and locked is then marked open by a cashier,
            // so the plug-in cannot add the payment to it.
            var locked = F.Order(100, OrderServiceTypes.DeliveryService);
            var other = F.Order(200, OrderServiceTypes.DeliveryService);
            F.Bill(locked);
            F.Bill(other);
            locked.OpenByCashier = true;
            try
            {
                F.Customer("pay", other);
                F.Customer("pay", locked);

                // other closing while locked stays New shows that a locked order does not hold up
                // the rest of the tick; 60 seconds leaves room for the retries.
                PluginFixture.WaitFor(() => other.Status == OrderStatus.Closed, 60);
                Assert.Equal(OrderStatus.New, locked.Status);
                Assert.Contains($"error: Не могу добавить внешний платеж СБП, необходимо выйти из-за заказа №{locked.Number}", F.Host.Messages);
            }
            finally
            {
                // Released in finally, so a failed assertion cannot leave the order locked for
                // later ticks and tests.
                locked.OpenByCashier = false;
            }
            // A later tick books the order once the cashier has left it.
            PluginFixture.WaitFor(() => locked.Status == OrderStatus.Closed, 60);
        }

        [Fact]
        public void Timer_SkipsTicksWhileAnEarlierOneStillRuns()
        {
            F.Bill(F.Order(100, OrderServiceTypes.DeliveryService));
            // polls counts the requests and pollsNow those still running; overlapped turns true if
            // a second request starts before the first ends.
            int polls = 0, pollsNow = 0;
            bool overlapped = false;
            var gateway = PluginFixture.Serve(app => app.MapPost(Gateway.Path + "get_outinvoices", async () =>
            {
                Interlocked.Increment(ref polls);
                overlapped |= Interlocked.Increment(ref pollsNow) > 1;
                // Five seconds per poll, so ticks every two seconds would overlap unless the timer
                // skips them.
                await Task.Delay(5000);
                Interlocked.Decrement(ref pollsNow);
                return Reply("");
            }), out var url);
            var client = SbpPayMasterPlugin.PayMasterClient;
            try
            {
                // Each poll takes five seconds, longer than the two-second interval.
                SbpPayMasterPlugin.PayMasterClient = F.GatewayClient(url, 30);

                // By the second poll at least five seconds have passed, so ticks at two-second
                // intervals fell while the first was running.
                PluginFixture.WaitFor(() => polls >= 2);
                Assert.False(overlapped);
            }
            finally
            {
                SbpPayMasterPlugin.PayMasterClient = client;
                gateway.StopAsync().Wait();
            }
        }

        [Fact]
        public void TransportClient_OnUnauthorized_ThrowsOrRepeatsOnceWithANewToken()
        {
            var url = $"http://127.0.0.1:{PluginFixture.FreePort()}";
            var other = TransportServer.TransportApi.Build(url, "other-login");
            other.StartAsync().Wait();
            // Answers 401 with no login message: to every command, and to token requests once told to.
            int tokens = 0, closes = 0;
            bool rejectTokens = false;
            var refusing = PluginFixture.Serve(app =>
            {
                // Tokens are numbered t1, t2 and so on, so the counter shows how many the client
                // asked for.
                app.MapPost("/api/1/access_token", () => rejectTokens ? Results.Unauthorized() : Results.Json(new { token = $"t{++tokens}" }));
                app.MapPost("/api/1/deliveries/close", () => { closes++; return Results.Unauthorized(); });
            }, out var refusingUrl);
            Settings.Default["transportBaseUrl"] = url;
            try
            {
                var exception = Assert.Throws<AggregateException>(() => new TransportApiClient());
                Assert.Equal("Login test-login is not authorized.", exception.InnerException.Message);

                Settings.Default["transportBaseUrl"] = refusingUrl;
                var client = new TransportApiClient();
                // Run on a task and waited on for at most ten seconds, so a client that kept
                // repeating fails the test instead of hanging it; WaitAny gives 0 when the task
                // finished in time.
                var closing = Task.Run(() => client.CloseDeliveryOrderByID(Guid.NewGuid()));
                Assert.Equal(0, Task.WaitAny(new Task[] { closing }, 10000));
                Assert.Null(closing.Result);
                // Worked trace: t1 at construction, the close is refused, t2, the close is refused
                // again, then null, which makes two tokens and two closes.
                Assert.Equal((2, 2), (tokens, closes));

                rejectTokens = true;
                var connecting = Task.Run(() => new TransportApiClient());
                Assert.Equal(0, Task.WaitAny(new Task[] { connecting }, 10000));
                // A 401 with no error text gives the client's own message instead.
                Assert.Equal("An error occurred while trying to get a _token.", connecting.Exception.InnerException.Message);
            }
            finally
            {
                // Restores the fixture's transport address for the tests that follow.
                Settings.Default["transportBaseUrl"] = F.TransportUrl;
                other.StopAsync().Wait();
                refusing.StopAsync().Wait();
            }
        }

        /// <summary>
        /// The gateway's XML answer with retval 0; the tests put the status they need in retdesc,
        /// or leave it empty for the invoice list.
        /// </summary>
        private static IResult Reply(string retdesc) =>
            Results.Content($"<w3s.response><reqn>1</reqn><retval>0</retval><retdesc>{retdesc}</retdesc></w3s.response>", "text/xml");
    }
}
