using System;
using System.Linq;
using FrontHost;
using LormeDor.Front.Plugin.SbpPayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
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
            var errors = F.Host.Messages.Where(m => m.StartsWith("error: Ошибка при попытке проверить тип оплаты")).ToList();

            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, m => m.Contains("Id(not-a-guid)"));
            Assert.Contains(errors, m => m.Contains($"Id({PluginFixture.UnknownTypeId})"));
            Assert.Contains(F.Bonus.Id, SbpPayMasterPlugin.ForcedPaymentTypesIds);
        }

        [Fact]
        public void Start_OnSecondaryTerminal_RegistersNothing()
        {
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
                SbpPayMasterPlugin.PayMasterPaymentType = F.Sbp;
                F.Host.Attach();
            }
        }

        [Fact]
        public void Bill_RefusesTableStornedAndProcessedOrders()
        {
            var table = F.Order(100, OrderServiceTypes.Common);
            Assert.Null(F.Bill(table).BeforeFooter);
            Assert.Null(F.Record(table));

            var storned = F.Order(100, OrderServiceTypes.DeliveryService, (F.Bonus, 10));
            SbpPayMasterPlugin.StornedOrders.Add(storned.Id);
            Assert.Contains("warning: Невозможно сгенерировать QR для сторнированного заказа", F.MessagesDuring(() => Assert.Null(F.Bill(storned).BeforeFooter)));
            SbpPayMasterPlugin.StornedOrders.Remove(storned.Id);

            var processed = F.Order(100, OrderServiceTypes.DeliveryService, (F.Cash, 100));
            F.Host.Apply(processed, o => F.Host.Pay(o, false));
            Assert.Contains($"warning: В заказе #{processed.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован",
                F.MessagesDuring(() => Assert.Null(F.Bill(processed).BeforeFooter)));
        }

        [Fact]
        public void Bill_KeepsInvoiceNumberForSameSumAndBumps55CounterOnChange()
        {
            var order = F.Order(300, OrderServiceTypes.DeliveryService);
            F.Bill(order);
            long first = F.Record(order).InvoiceNumber;
            F.Bill(order);
            Assert.Equal(first, F.Record(order).InvoiceNumber);

            F.Host.AddPayment(order, F.Bonus, 100);
            var qr = F.Bill(order).BeforeFooter.Descendants("qrcode").Single().Value;
            Assert.Equal(long.Parse("5500" + first), F.Record(order).InvoiceNumber);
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

            processor.ReturnPaymentWithoutOrder(100, null, F.Sbp.Id, null, null, null, F.ViewManager);
            processor.ReturnPayment(100, table.Id, F.Sbp.Id, Guid.NewGuid(), null, null, null, F.ViewManager, null);

            Assert.Collection(F.ViewManager.Popups,
                p => Assert.StartsWith("Ошибка при возврате оплаты по заказу. Необходимо вручную", p),
                p => Assert.StartsWith($"Ошибка при возврате оплаты по заказу({table.Number}). Необходимо вручную", p));
            Assert.Contains(table.Id, SbpPayMasterPlugin.StornedOrders);
        }

        [Fact]
        public void TransportClient_WithUnauthorizedLogin_Throws()
        {
            var url = $"http://127.0.0.1:{PluginFixture.FreePort()}";
            var other = TransportServer.TransportApi.Build(url, "other-login");
            other.StartAsync().Wait();
            Settings.Default["transportBaseUrl"] = url;
            try
            {
                var exception = Assert.Throws<AggregateException>(() => new TransportApiClient());
                Assert.Equal("Login test-login is not authorized.", exception.InnerException.Message);
            }
            finally
            {
                Settings.Default["transportBaseUrl"] = F.TransportUrl;
                other.StopAsync().Wait();
            }
        }
    }
}
