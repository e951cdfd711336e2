// Stand-in of the PayMaster fast-payment gateway on loopback: it keeps invoices in memory,
// checks each request's signature and answers from what it holds. The payment link in the QR
// code plays the customer's bank app: opening /pay/{orderid} pays the invoice.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PayMasterServer
{
    /// <summary>Same numbers as the plug-in's Invoce.InvoceStates.</summary>
    public enum InvoiceState { WAITING = 0, PAID = 1, SIGNED = 2 }

    public class Invoice
    {
        public long InvoiceId;
        public long OrderId;
        public decimal Amount;
        public decimal Refunded;
        public string DateExp;
        public InvoiceState State;
    }

    public static class Gateway
    {
        public const string Path = "/qpay/ApiService.svc/";

        public static void Main(string[] args) =>
            Build(args.Length > 0 ? args[0] : "http://127.0.0.1:5100", "75001", "front-host-secret").Run();

        public static WebApplication Build(string url, string posId, string secretKey)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var invoices = new ConcurrentDictionary<long, Invoice>();
            long lastInvoiceId = 0;

            string Sign(string text) =>
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text + secretKey))).ToLowerInvariant();

            // Reads the request and answers an error unless its sign matches the text that
            // signedText builds from it.
            Func<HttpRequest, Task<IResult>> Handle(Func<XElement, string> signedText, Func<XElement, string, IResult> answer) =>
                async request =>
                {
                    var xml = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                    string reqn = (string)xml.Element("reqn");
                    return (string)xml.Element("sign") == Sign(posId + signedText(xml) + reqn)
                        ? answer(xml, reqn)
                        : Reply(reqn, 1, "Неверная подпись запроса");
                };

            app.MapPost(Path + "generate_qr_code", Handle(
                x => x.Element("generate_qr_code").Element("orderid").Value + "sbp",
                (x, reqn) =>
                {
                    var qr = x.Element("generate_qr_code");
                    long orderId = (long)qr.Element("orderid");
                    if (invoices.TryGetValue(orderId, out var old) && old.Refunded > 0)
                    {
                        return Reply(reqn, 2, "Неверный статус заказа");
                    }
                    var invoice = invoices[orderId] = new Invoice
                    {
                        InvoiceId = Interlocked.Increment(ref lastInvoiceId), OrderId = orderId,
                        Amount = (decimal)qr.Element("amount"), DateExp = (string)qr.Element("dateexp"),
                    };
                    Console.WriteLine($"Invoice {orderId}: {invoice.Amount} awaiting payment");
                    return Reply(reqn, 0, "", new XElement("generate_qr_code",
                        new XElement("qr", $"http://{url.Split("://")[1].TrimEnd('/')}/pay/{orderId}"),
                        new XElement("orderid", orderId), new XElement("dateexp", invoice.DateExp)));
                }));

            app.MapPost(Path + "get_outinvoices", Handle(x => "", (x, reqn) =>
                Reply(reqn, 0, "", x.Element("outinvoices").Elements("order")
                    .Select(o => invoices.GetValueOrDefault((long)o.Element("orderid")))
                    .Where(i => i != null)
                    .Select(i => new XElement("invoices",
                        new XElement("invoiceid", i.InvoiceId), new XElement("state", (int)i.State),
                        new XElement("statestr", i.State.ToString()), new XElement("orderid", i.OrderId),
                        new XElement("amount", i.Amount), new XElement("ptype", "sbp"))).ToArray())));

            app.MapPost(Path + "refund_order", Handle(x => x.Element("refundorder").Element("orderid").Value, (x, reqn) =>
            {
                var refund = x.Element("refundorder");
                decimal amount = (decimal)refund.Element("amount");
                if (!invoices.TryGetValue((long)refund.Element("orderid"), out var invoice))
                {
                    return Reply(reqn, 3, "Заказ не найден");
                }
                lock (invoice)
                {
                    if (invoice.State != InvoiceState.PAID)
                    {
                        return Reply(reqn, 4, "Заказ не оплачен");
                    }
                    if (amount > invoice.Amount - invoice.Refunded)
                    {
                        return Reply(reqn, 5, "Сумма возврата превышает остаток оплаты");
                    }
                    invoice.Refunded += amount;
                }
                Console.WriteLine($"Invoice {invoice.OrderId}: {amount} refunded");
                return Reply(reqn, 0, "success");
            }));

            app.MapGet("/pay/{orderId:long}", (long orderId) => Finish(invoices, orderId, InvoiceState.PAID));
            app.MapGet("/decline/{orderId:long}", (long orderId) => Finish(invoices, orderId, InvoiceState.SIGNED));
            return app;
        }

        /// <summary>Ends an invoice that awaits payment: paid, or signed off unpaid.</summary>
        private static IResult Finish(ConcurrentDictionary<long, Invoice> invoices, long orderId, InvoiceState state)
        {
            if (!invoices.TryGetValue(orderId, out var invoice) || invoice.State != InvoiceState.WAITING)
            {
                return Results.NotFound($"No invoice {orderId} awaits payment.");
            }
            invoice.State = state;
            Console.WriteLine($"Invoice {orderId}: {state}");
            return Results.Text($"Invoice {orderId}: {state}, {invoice.Amount}\n");
        }

        private static IResult Reply(string reqn, int retval, string retdesc, params XElement[] content) =>
            Results.Content(new XElement("w3s.response", new XElement("reqn", reqn), new XElement("retval", retval),
                new XElement("retdesc", retdesc), content).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
    }
}
