// Stand-in of the POS front program's host side: it serves the plug-in API of
// stubs/Resto.Front.Api on in-memory orders, payment types and edit sessions, prints messages and
// the log, and loads the plug-in as the POS does. It holds no licence logic.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace FrontHost
{
    /// <summary>A payment type; an external one is bound to the payment system with this key.</summary>
    public record PaymentType(Guid Id, string Name, string PaymentSystemKey = null) : IPaymentType;

    public record OrderType(string Name, OrderServiceTypes OrderServiceType) : IOrderType;

    public record PaymentItem(Guid Id, decimal Sum, IPaymentType Type, PaymentStatus Status, bool IsPreliminary) : IPaymentItem
    {
        public bool IsExternal => ((PaymentType)Type).PaymentSystemKey != null;
        /// <summary>
        /// This stub always gives false, unlike the POS, where a prepayment reports true.
        /// </summary>
        public bool IsPrepay => false;
        public bool IsProcessedExternally => false;
        public bool IsFiscalizedExternally => false;
    }

    public class PosOrder : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; init; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; init; }
        public IOrderType OrderType { get; init; }
        /// <summary>Replaced, never changed in place, so a reader keeps a consistent list.</summary>
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public ConcurrentDictionary<string, string> ExternalData { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>A cashier holds the order open on the screen: the plug-in's edit sessions on it are refused.</summary>
        public bool OpenByCashier { get; set; }
    }

    public class PosDeliveryOrder : PosOrder, IDeliveryOrder
    {
        public Guid DeliveryId { get; } = Guid.NewGuid();
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
    }

    public class Credentials : ICredentials { }

    /// <summary>Changes of one edit session, applied in order by SubmitChanges.</summary>
    public class EditSession : IEditSession
    {
        public readonly List<(Guid OrderId, Action<PosOrder> Change)> Changes = new List<(Guid, Action<PosOrder>)>();
        private readonly PosHost _host;

        public EditSession(PosHost host) => _host = host;

        private void Add(IOrder order, Action<PosOrder> change) => Changes.Add((order.Id, change));

        private void AddItem(IOrder order, decimal sum, IPaymentType paymentType, bool isPreliminary) =>
            Add(order, o => o.Payments = o.Payments.Append(new PaymentItem(Guid.NewGuid(), sum, paymentType, PaymentStatus.New, isPreliminary)).ToList());

        public void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order) =>
            AddItem(order, sum, paymentType, false);

        public void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order) =>
            AddItem(order, sum, paymentType, true);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Add(order, o => Replace(o, paymentItem, null));
        public void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order) => Add(order, o => Replace(o, paymentItem, null));
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) => Add(order, o => Replace(o, paymentItem, null));

        public void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order) =>
            Add(order, o => Replace(o, paymentItem, p => p with { Sum = sum }));

        public void PayOrder(IOrder order, object additionalData) => Add(order, o => _host.Pay(o, true));

        public void SetDeliveryDelivered(IDeliveryOrder order) => Add(order, o =>
        {
            var delivery = (PosDeliveryOrder)o;
            if (delivery.DeliveryStatus != DeliveryStatus.ON_WAY)
            {
                throw new InvalidOperationException("Can deliver only if delivery is OnWay");
            }
            delivery.DeliveryStatus = DeliveryStatus.DELIVERED;
        });

        public void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order) =>
            Add(order, o => ((PosDeliveryOrder)o).ActualDeliverTime = actualDeliverTime);

        public void AddOrderExternalData(string key, string value, IOrder order) => Add(order, o => o.ExternalData[key] = value);
        public void DeleteOrderExternalData(string key, IOrder order) => Add(order, o => o.ExternalData.TryRemove(key, out _));

        /// <summary>Replaces the order's payment item by the changed one, or drops it when change is null.</summary>
        public static void Replace(PosOrder order, IPaymentItem item, Func<PaymentItem, PaymentItem> change)
        {
            var old = order.Payments.Cast<PaymentItem>().FirstOrDefault(p => p.Id == item.Id)
                ?? throw new InvalidOperationException($"Payment {item.Id} is not in order #{order.Number}");
            order.Payments = order.Payments.Cast<PaymentItem>().Select(p => p == old ? change?.Invoke(old) : p).Where(p => p != null).ToList();
        }
    }

    /// <summary>The in-memory POS: operations, notifications and log of the plug-in API.</summary>
    public class PosHost : IOperationService, INotificationService, IBillChequePrintingNotifier, ILog,
        ITerminalSettings, IRestaurant, ITerminalsGroup
    {
        private readonly List<PaymentType> _paymentTypes;
        private readonly string _userPin;
        private readonly ConcurrentDictionary<Guid, PosOrder> _orders = new ConcurrentDictionary<Guid, PosOrder>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly List<Func<Guid, BillCheque>> _billPrinting = new List<Func<Guid, BillCheque>>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private int _lastNumber;

        public PosHost(IEnumerable<PaymentType> paymentTypes, string userPin, bool isMainTerminal, string companyName, string terminalsGroupName)
        {
            _paymentTypes = paymentTypes.ToList();
            _userPin = userPin;
            IsMainTerminal = isMainTerminal;
            CompanyName = companyName;
            Name = terminalsGroupName;
        }

        public TextWriter Output { get; set; } = Console.Out;
        public IViewManager ViewManager { get; set; }
        public IFrontPlugin Plugin { get; private set; }
        public string ShutdownReason { get; private set; }
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
        public IReadOnlyList<IPaymentProcessor> PaymentSystems
        {
            get { lock (_paymentSystems) return _paymentSystems.ToList(); }
        }

        public bool IsMainTerminal { get; }
        public string CompanyName { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }

        /// <summary>Hands this host to the plug-in and constructs it, as the POS does.</summary>
        public T Load<T>() where T : IFrontPlugin, new()
        {
            Attach();
            var plugin = new T();
            Plugin = plugin;
            if (ShutdownReason != null)
            {
                Unload();
            }
            return plugin;
        }

        public void Attach()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.ShutdownHandler = Shutdown;
        }

        public void Unload()
        {
            Plugin?.Dispose();
            Plugin = null;
        }

        private void Shutdown(string reason)
        {
            Output.WriteLine($"[shutdown] {reason}");
            ShutdownReason = reason;
            Unload();
        }

        public PosOrder CreateOrder(decimal sum, OrderServiceTypes serviceType)
        {
            int number = System.Threading.Interlocked.Increment(ref _lastNumber);
            var orderType = new OrderType(serviceType == OrderServiceTypes.Common ? "Common" : serviceType.ToString(), serviceType);
            PosOrder order = serviceType == OrderServiceTypes.Common
                ? new PosOrder { Number = number, ResultSum = sum, OrderType = orderType }
                : new PosDeliveryOrder { Number = number, ResultSum = sum, OrderType = orderType };
            _orders[order.Id] = order;
            return order;
        }

        public PosOrder GetOrderByNumber(int number) =>
            _orders.Values.FirstOrDefault(o => o.Number == number) ?? throw new InvalidOperationException($"There is no order #{number}");

        public PaymentType GetPaymentType(string name) =>
            _paymentTypes.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"There is no payment type \"{name}\"");

        /// <summary>Applies changes under one lock, then tells the subscribers of each changed order.</summary>
        public void Apply(IEnumerable<(Guid OrderId, Action<PosOrder> Change)> changes)
        {
            var changed = changes.ToList();
            lock (_orders)
            {
                foreach (var (orderId, change) in changed)
                {
                    change((PosOrder)GetOrderById(orderId));
                }
            }
            foreach (var orderId in changed.Select(c => c.OrderId).Distinct())
            {
                _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(GetOrderById(orderId)));
            }
        }

        public void Apply(PosOrder order, Action<PosOrder> change) => Apply(new[] { (order.Id, change) });

        /// <summary>A cashier's payment.</summary>
        public void AddPayment(PosOrder order, IPaymentType type, decimal sum)
        {
            var session = new EditSession(this);
            session.AddPaymentItem(sum, null, type, order);
            Apply(session.Changes);
        }

        /// <summary>
        /// Processes each unprocessed payment bound to a registered payment system through it
        /// (silently when asked and allowed), then closes the order if the payments cover it.
        /// </summary>
        public void Pay(PosOrder order, bool silently)
        {
            foreach (var item in order.Payments.Where(p => p.Status == PaymentStatus.New))
            {
                var processor = FindPaymentSystem(item.Type);
                if (processor == null)
                {
                    continue;
                }
                if (silently && processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, null))
                {
                    processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), null, null, null, null);
                }
                else
                {
                    processor.Pay(item.Sum, order, item, Guid.NewGuid(), null, null, this, null, ViewManager, null);
                }
            }
            var paid = order.Payments.Where(p => p.Status != PaymentStatus.Deleted).Sum(p => p.Sum);
            if (paid < order.ResultSum)
            {
                throw new InvalidOperationException($"Payments {paid} do not cover the order sum {order.ResultSum}");
            }
            order.Payments = order.Payments.Cast<PaymentItem>()
                .Select(p => p.Status == PaymentStatus.New ? p with { Status = PaymentStatus.Processed } : p).ToList();
            order.Status = OrderStatus.Closed;
        }

        /// <summary>Returns the order's payment of a registered payment system through it.</summary>
        public void ReturnPayment(PosOrder order)
        {
            var item = order.Payments.Cast<PaymentItem>().FirstOrDefault(p => p.Status != PaymentStatus.Deleted && FindPaymentSystem(p.Type) != null)
                ?? throw new InvalidOperationException($"Order #{order.Number} has no payment of a registered payment system");
            FindPaymentSystem(item.Type).ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, null, null, ViewManager, null);
            Apply(order, o => EditSession.Replace(o, item, p => p with { Status = PaymentStatus.Deleted }));
        }

        private IPaymentProcessor FindPaymentSystem(IPaymentType type) =>
            PaymentSystems.FirstOrDefault(p => p.PaymentSystemKey == ((PaymentType)type).PaymentSystemKey);

        /// <summary>Prints a bill: what each subscriber returns is printed with it.</summary>
        public List<BillCheque> PrintBill(PosOrder order)
        {
            List<Func<Guid, BillCheque>> handlers;
            lock (_billPrinting) handlers = _billPrinting.ToList();
            return handlers.Select(handler => handler(order.Id)).ToList();
        }

        public void CloseCafeSession() => _cafeSessionClosing.OnNext((null, ViewManager));

        public IBillChequePrintingNotifier BillChequePrinting => this;
        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => _cafeSessionClosing;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IDisposable Subscribe(Func<Guid, BillCheque> handler)
        {
            lock (_billPrinting) _billPrinting.Add(handler);
            return Disposable.Create(() => { lock (_billPrinting) _billPrinting.Remove(handler); });
        }

        public ITerminalSettings GetHostTerminalSettings() => this;
        public IRestaurant GetHostRestaurant() => this;
        public ITerminalsGroup GetHostTerminalsGroup() => this;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isIntegrated)
        {
            lock (_paymentSystems) _paymentSystems.Add(paymentProcessor);
            return Disposable.Create(() => { lock (_paymentSystems) _paymentSystems.Remove(paymentProcessor); });
        }

        public IEnumerable<IPaymentType> GetPaymentTypes() => _paymentTypes;

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            _paymentTypes.Where(t => t.PaymentSystemKey == paymentProcessor.PaymentSystemKey);

        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            _orders.Values.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed))
                .OrderBy(o => o.Number).ToList();

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"There is no order {orderId}");

        public IOrder TryGetOrderById(Guid orderId) => _orders.GetValueOrDefault(orderId);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            _orders[order.Id].ExternalData.GetValueOrDefault(key);

        public ICredentials AuthenticateByPin(string pin) =>
            pin == _userPin ? new Credentials() : throw new UnauthorizedAccessException("Wrong pin code");

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            if (credentials == null)
            {
                throw new UnauthorizedAccessException("No credentials");
            }
            var changes = ((EditSession)editSession).Changes;
            if (changes.Any(c => _orders[c.OrderId].OpenByCashier))
            {
                throw new InvalidOperationException("One or more objects used in edit session are already in use");
            }
            Apply(changes);
        }

        private void AddMessage(string kind, string message, string source)
        {
            Messages.Enqueue($"{kind}: {message}");
            Output.WriteLine($"[{kind} from {source}] {message}");
        }

        public void AddErrorMessage(string message, string source) => AddMessage("error", message, source);
        public void AddWarningMessage(string message, string source) => AddMessage("warning", message, source);
        public void AddNotificationMessage(string message, string source) => AddMessage("notification", message, source);

        public void Info(string message) => Output.WriteLine($"[log info] {message}");
        public void Warn(string message) => Output.WriteLine($"[log warn] {message}");
        public void Error(string message) => Output.WriteLine($"[log error] {message}");
        public void Error(string message, Exception exception) => Output.WriteLine($"[log error] {message}\n{exception}");
    }
}
