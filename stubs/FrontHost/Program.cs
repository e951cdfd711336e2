// Stand-in of the POS front program: it reads the plug-in's settings from App.config, loads the
// plug-in into the in-memory host (PosHost.cs) and lets a cashier type commands. Start it with
// --secondary to play a terminal that is not the main one.
using System;
using System.Linq;
using System.Xml.Linq;
using LormeDor.Front.Plugin.SbpPayMaster;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;

namespace FrontHost
{
    /// <summary>Popups asked on the console.</summary>
    public class ConsoleViewManager : IViewManager
    {
        public void ShowOkPopup(string title, string message)
        {
            Console.WriteLine($"[popup {title}] {message}\n(press Enter)");
            Console.ReadLine();
        }

        public bool? ShowYesNoCancelPopup(string title, string message)
        {
            Console.WriteLine($"[popup {title}] {message}\n(y/n/c)");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" ? true : answer == "n" ? false : null;
        }
    }

    public static class Program
    {
        public static readonly Guid BonusPaymentTypeId = new Guid("b0b0b0b0-0000-4000-8000-000000000001");

        public const string Help = "Commands: order <sum> <table|service|courier>, payment <n> <type> <sum>, delivery <n> <status>, " +
            "bill <n>, open <n>, leave <n>, close <n>, delete <n>, refund <n>, show <n>, session-close, quit";

        public static void Main(string[] args)
        {
            var host = new PosHost(new[]
            {
                new PaymentType(Guid.NewGuid(), "Cash"),
                new PaymentType(BonusPaymentTypeId, "Bonus"),
                new PaymentType(Guid.NewGuid(), "SBP", "SPB PayMaster"),
            }, "1111", !args.Contains("--secondary"), "Demo restaurant", "Demo terminals") { ViewManager = new ConsoleViewManager() };
            host.Load<SbpPayMasterPlugin>();
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                try
                {
                    Run(host, words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed: {ex.Message}");
                }
            }
            host.Unload();
        }

        private static void Run(PosHost host, string[] words)
        {
            PosOrder order = words.Length > 1 && words[0] != "order" ? host.GetOrderByNumber(int.Parse(words[1])) : null;
            switch (words[0])
            {
                case "order":
                    var serviceType = words[2] == "table" ? OrderServiceTypes.Common
                        : words[2] == "service" ? OrderServiceTypes.DeliveryService
                        : words[2] == "courier" ? OrderServiceTypes.DeliveryCourier
                        : throw new ArgumentException($"Unknown order kind \"{words[2]}\"");
                    Console.WriteLine($"Order #{host.CreateOrder(decimal.Parse(words[1]), serviceType).Number}");
                    break;
                case "payment":
                    host.AddPayment(order, host.GetPaymentType(string.Join(" ", words[2..^1])), decimal.Parse(words[^1]));
                    break;
                case "delivery":
                    var status = Enum.Parse<DeliveryStatus>(words[2], true);
                    host.Apply(order, o => ((PosDeliveryOrder)o).DeliveryStatus = status);
                    break;
                case "bill":
                    Console.WriteLine($"Bill of order #{order.Number}, sum {order.ResultSum}");
                    foreach (var cheque in host.PrintBill(order))
                    {
                        foreach (var part in new[] { cheque?.BeforeHeader, cheque?.AfterHeader, cheque?.BeforeFooter, cheque?.AfterFooter }.Where(p => p != null))
                        {
                            Console.WriteLine(part);
                        }
                    }
                    break;
                case "open":
                case "leave":
                    order.OpenByCashier = words[0] == "open";
                    break;
                case "close":
                    host.Apply(order, o => host.Pay(o, false));
                    Console.WriteLine($"Order #{order.Number} closed");
                    break;
                case "delete":
                    host.Apply(order, o => o.Status = OrderStatus.Deleted);
                    break;
                case "refund":
                    host.ReturnPayment(order);
                    break;
                case "show":
                    Console.WriteLine($"Order #{order.Number} ({order.Id}): {order.Status}, {order.OrderType.Name}, sum {order.ResultSum}" +
                        (order is PosDeliveryOrder d ? $", delivery {d.DeliveryStatus} {d.ActualDeliverTime}" : ""));
                    foreach (var p in order.Payments)
                    {
                        Console.WriteLine($"  payment {p.Type.Name} {p.Sum} {p.Status}" + (p.IsPreliminary ? " preliminary" : ""));
                    }
                    foreach (var data in order.ExternalData)
                    {
                        Console.WriteLine($"  data {data.Key} = {data.Value}");
                    }
                    break;
                case "session-close":
                    host.CloseCafeSession();
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }
    }
}
