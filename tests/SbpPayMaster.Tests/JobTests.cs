using System;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using LormeDor.Front.Plugin.SbpPayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using TransportServer;
using Xunit;

namespace SbpPayMaster.Tests
{
    /// <summary>One test a job of the plug-in, driven the way the POS drives it.</summary>
    [Collection("Plugin")]
    public class JobTests
    {
        /// <summary>
        /// The one fixture of the "Plugin" collection, shared with RuleTests, so orders, messages
        /// and plug-in statics left by earlier tests are still there.
        /// </summary>
        private readonly PluginFixture F;

        /// <summary>
        /// xUnit builds a new instance for every test, so Attach runs on the shared host before
        /// each one; tests that load a second host call it again in finally.
        /// </summary>
        public JobTests(PluginFixture fixture)
        {
            F = fixture;
            F.Host.Attach();
        }

        /// <summary>
        /// Checks what the fixture's Load left behind: Sbp is the type made with the payment-system
        /// key "SPB PayMaster", and the plug-in's static PayMasterPaymentType ends up as that type.
        /// </summary>
        [Fact]
        public void Start_RegistersPaymentSystemAndNotifies()
        {
            Assert.Equal("SPB PayMaster", Assert.Single(F.Host.PaymentSystems).PaymentSystemKey);
            Assert.Equal(F.Sbp.Id, SbpPayMasterPlugin.PayMasterPaymentType.Id);
            Assert.Contains("notification: PayMaster плагин запущен!", F.Host.Messages);
        }

        [Fact]
        public void Bill_OfDeliveryCarriesQrAtLocationAndStoresInvoice()
        {
            // A service delivery of 700 with a forced Bonus payment of 200 and a cash payment of
            // 100.
            var order = F.Order(700, OrderServiceTypes.DeliveryService, (F.Bonus, 200), (F.Cash, 100));

            var cheque = F.Bill(order);

            // The fixture sets qrLocation to BeforeFooter, so the other slot stays empty; it also
            // sets qrSize " Large " and qrCorrection "ULTRA", which come out trimmed and
            // lower-case below.
            Assert.Null(cheque.AfterFooter);
            var qr = cheque.BeforeFooter.Descendants("qrcode").Single();
            Assert.Equal("large", (string)qr.Attribute("size"));
            Assert.Equal("ultra", (string)qr.Attribute("correction"));
            // The record is the JSON the plug-in stores in the order's external data, and the QR
            // text is the gateway's pay link for its invoice number. Sum: 700 less the Bonus 200
            // gives 500, and the cash 100 is not taken off.
            var record = F.Record(order);
            Assert.Equal($"{F.GatewayUrl}/pay/{record.InvoiceNumber}", qr.Value);
            // With removePrepays only the forced bonus payment lowers the sum to pay.
            Assert.Equal(500, record.OrderResultSum);
            Assert.Equal(order.Id, record.OrderId);
        }

        [Fact]
        public void PaidInvoice_IsBookedAndOrderClosed()
        {
            var order = F.Order(700, OrderServiceTypes.DeliveryService, (F.Bonus, 200), (F.Cash, 100));
            F.Bill(order);

            F.Customer("pay", order);

            PluginFixture.WaitFor(() => order.Status == OrderStatus.Closed);
            // Assert.Collection needs exactly two items, so the cash payment of 100 is no longer
            // among the order's payments; the SBP payment carries the invoice's 500 and is
            // preliminary.
            Assert.Collection(order.Payments.OrderBy(p => p.Sum),
                p => Assert.Equal((F.Bonus.Id, 200m, PaymentStatus.Processed), (p.Type.Id, p.Sum, p.Status)),
                p => Assert.Equal((F.Sbp.Id, 500m, PaymentStatus.Processed, true), (p.Type.Id, p.Sum, p.Status, p.IsPreliminary)));
        }

        [Fact]
        public void PaidCourierDelivery_OnWayIsDeliveredAndClosedByTransport_EarlierOnlyWarns()
        {
            // Both are courier deliveries: onWay is moved to ON_WAY through the host, while
            // waiting keeps the NEW it starts with.
            var onWay = (PosDeliveryOrder)F.Order(400, OrderServiceTypes.DeliveryCourier);
            F.Host.Apply(onWay, o => ((PosDeliveryOrder)o).DeliveryStatus = DeliveryStatus.ON_WAY);
            var waiting = (PosDeliveryOrder)F.Order(300, OrderServiceTypes.DeliveryCourier);
            try
            {
                F.Bill(onWay);
                F.Bill(waiting);
                F.Customer("pay", onWay);
                F.Customer("pay", waiting);

                PluginFixture.WaitFor(() => TransportApi.ClosedDeliveries.Contains(onWay.DeliveryId));
                Assert.Equal(DeliveryStatus.DELIVERED, onWay.DeliveryStatus);
                Assert.NotNull(onWay.ActualDeliverTime);
                Assert.Contains(onWay.Payments, p => p.Type.Id == F.Sbp.Id && p.Sum == 400);
                // The waiting order only gets a message; its delivery status is not moved on.
                PluginFixture.WaitFor(() => F.Host.Messages.Any(m => m.Contains($"Не могу перевести заказ №{waiting.Number} в статус")));
                Assert.Equal(DeliveryStatus.NEW, waiting.DeliveryStatus);
            }
            finally
            {
                // The two orders stay on the shared host after the test; marking them Deleted in
                // finally runs even when an assertion above fails.
                F.Host.Apply(onWay, o => o.Status = OrderStatus.Deleted);
                F.Host.Apply(waiting, o => o.Status = OrderStatus.Deleted);
            }
        }

        [Fact]
        public void Refund_GoesThroughGatewayAndStornsOrder()
        {
            // Billed, paid at the gateway and closed by the timer; popups from earlier tests are
            // cleared so the empty check below sees only this refund.
            var order = F.PaidOrder(350);
            F.ViewManager.Popups.Clear();

            // A refund that the gateway settles at once shows no popup and marks the order
            // storned.
            F.Host.ReturnPayment(order);

            Assert.Empty(F.ViewManager.Popups);
            Assert.Contains(order.Id, SbpPayMasterPlugin.StornedOrders);
            // The gateway counted the refund: nothing is left to refund. The storned order, its
            // payment returned, gets no new QR.
            F.Host.PaymentSystems.Single().ReturnPayment(1, order.Id, F.Sbp.Id, Guid.NewGuid(), null, null, null, F.ViewManager, null);
            Assert.StartsWith("Возврат средств через СБП отменен", Assert.Single(F.ViewManager.Popups));
            Assert.Contains("warning: Невозможно сгенерировать QR для сторнированного заказа",
                F.MessagesDuring(() => Assert.Null(F.Bill(order).BeforeFooter)));
        }

        [Fact]
        public void OrderClosedByHand_LosesInvoiceRecord()
        {
            // The cash payment is not yet processed when the bill is printed, so the plug-in still
            // issues an invoice and stores its record.
            var order = F.Order(200, OrderServiceTypes.DeliveryService, (F.Cash, 200));
            F.Bill(order);
            Assert.NotNull(F.Record(order));

            // Closing the order through the host, not through the gateway, removes the plug-in's
            // record from the order's external data.
            F.Host.Apply(order, o => F.Host.Pay(o, false));

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Null(F.Record(order));
        }

        [Fact]
        public void CafeSessionClosing_ClearsStornedOrders()
        {
            // An id that belongs to no order is cleared as well: the whole static set is emptied
            // when the host closes the cafe session.
            SbpPayMasterPlugin.StornedOrders.Add(Guid.NewGuid());

            F.Host.CloseCafeSession();

            Assert.Empty(SbpPayMasterPlugin.StornedOrders);
        }

        [Fact]
        public void Unload_EndsSubscriptionsAndUnregistersPaymentSystem()
        {
            // A long poll interval keeps this second plug-in's timer quiet.
            Settings.Default["requestsTimeOut"] = 100000;
            try
            {
                // A second main-terminal host with its own plug-in; Load and Unload here are
                // checked against this host only, and the shared one is attached again in finally.
                var host = F.NewHost(true, F.Cash, F.Sbp);
                host.Load<SbpPayMasterPlugin>();
                var order = host.CreateOrder(100, OrderServiceTypes.Common);
                Assert.Single(host.PaymentSystems);
                // One cheque before Unload and none after shows that the bill-printing
                // subscription ended with the plug-in, as did the payment-system registration.
                Assert.Single(host.PrintBill(order));

                host.Unload();

                Assert.Empty(host.PaymentSystems);
                Assert.Empty(host.PrintBill(order));
            }
            finally
            {
                // Restores the fixture's value, which the rest of the tests run with.
                Settings.Default["requestsTimeOut"] = 2;
                F.Host.Attach();
            }
        }

        [Fact]
        public void CashierPayment_WithPayMasterType_IsRefused()
        {
            // A table order with an SBP payment entered by the cashier.
            var order = F.Order(100, OrderServiceTypes.Common, (F.Sbp, 100));

            // The exception escapes Apply, and the unchanged status checked next shows the order
            // was not closed.
            Assert.Throws<NotImplementedException>(() => F.Host.Apply(order, o => F.Host.Pay(o, false)));

            Assert.Equal(OrderStatus.New, order.Status);
        }
    }
}
