// Stand-in for nopCommerce 4.70's service implementations: plain in-memory services that let the plugin run.
// They are not nopCommerce: one language, one flat tax rate, one shipping rate, no discounts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.StandIn
{
    /// <summary>
    /// The store's data, kept in memory
    /// </summary>
    public class NopData
    {
        public List<Store> Stores { get; } = new();
        public List<Customer> Customers { get; } = new();
        public List<Address> Addresses { get; } = new();
        public List<Country> Countries { get; } = new();
        public List<StateProvince> StateProvinces { get; } = new();
        public List<Currency> Currencies { get; } = new();
        public List<Product> Products { get; } = new();
        public List<ShoppingCartItem> Cart { get; } = new();
        public List<CheckoutAttribute> CheckoutAttributes { get; } = new();
        public List<CheckoutAttributeValue> CheckoutAttributeValues { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<OrderItem> OrderItems { get; } = new();
        public List<OrderNote> OrderNotes { get; } = new();
        public List<PluginDescriptor> Plugins { get; } = new();
        public ConcurrentDictionary<string, string> Resources { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<(string key, int storeId), string> Settings { get; } = new();
        public ConcurrentDictionary<(int entityId, string key, int storeId), string> GenericAttributes { get; } = new();

        /// <summary> Permissions granted to the current customer </summary>
        public HashSet<string> Permissions { get; } = new();

        /// <summary> Flat tax rate, in percent, on products </summary>
        public decimal TaxRate { get; set; }

        /// <summary> Shipping rate of a cart </summary>
        public decimal ShippingRate { get; set; }

        public T Add<T>(List<T> list, T entity) where T : BaseEntity
        {
            lock (list)
            {
                entity.Id = list.Count == 0 ? 1 : list.Max(e => e.Id) + 1;
                list.Add(entity);
            }
            return entity;
        }

        internal static string ToText(object value) => value is List<string> list ? string.Join(",", list) : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);

        internal static object FromText(string text, Type type) => type == typeof(List<string>)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in services over the data; call EngineContext.Create with the built provider
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, NopData data)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(data);
            services.AddSingleton<SettingService>();
            services.AddSingleton<ISettingService>(sp => sp.GetRequiredService<SettingService>());
            services.AddSingleton<ILocalizationService, LocalizationService>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddSingleton<Services.Logging.ILogger, Logger>();
            services.AddScoped<NotificationService>();
            services.AddScoped<INotificationService>(sp => sp.GetRequiredService<NotificationService>());
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<WorkContext>();
            services.AddScoped<IWorkContext>(sp => sp.GetRequiredService<WorkContext>());
            services.AddScoped<IStoreContext>(sp => sp.GetRequiredService<WorkContext>());
            services.AddScoped<StoreService>();
            foreach (var type in new[] { typeof(IStoreService), typeof(IProductService), typeof(IAddressService), typeof(ICustomerService), typeof(ICountryService), typeof(IStateProvinceService), typeof(ICurrencyService), typeof(IPriceCalculationService), typeof(IGenericAttributeService), typeof(IPermissionService), typeof(IOrderService), typeof(ICheckoutAttributeParser) })
                services.AddScoped(type, sp => sp.GetRequiredService<StoreService>());
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<PaymentPluginManager>();
            services.AddScoped<IPaymentPluginManager>(sp => sp.GetRequiredService<PaymentPluginManager>());
            services.AddScoped<IPaymentService, PaymentService>();
            return services;
        }
    }

    /// <summary>
    /// Settings stored per store as text, a store's value falling back to store 0's
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly NopData _data;

        public SettingService(NopData data)
        {
            _data = data;
        }

        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private void Set(string key, object value, int storeId) => _data.Settings[(key, storeId)] = value == null ? string.Empty : NopData.ToText(value);

        public object LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var key = Key(type, property.Name);
                if (_data.Settings.TryGetValue((key, storeId), out var text) || (storeId > 0 && _data.Settings.TryGetValue((key, 0), out text)))
                    property.SetValue(settings, NopData.FromText(text, property.PropertyType));
            }
            return settings;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult((T)LoadSetting(typeof(T), storeId));

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                Set(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            Set(Key(keySelector), keySelector.Compile()(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);

            _data.Settings.TryRemove((Key(keySelector), storeId), out _);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_data.Settings.ContainsKey((Key(keySelector), storeId)));

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = Key(typeof(T), string.Empty);
            foreach (var key in _data.Settings.Keys.Where(k => k.key.StartsWith(prefix)))
                _data.Settings.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task ClearCacheAsync() => Task.CompletedTask;
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly NopData _data;

        public LocalizationService(NopData data)
        {
            _data = data;
        }

        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(_data.Resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var resource in resources)
                _data.Resources[resource.Key] = resource.Value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null) =>
            DeleteLocaleResourcesAsync(_data.Resources.Keys.Where(k => k.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)).ToList(), languageId);

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            foreach (var name in resourceNames)
                _data.Resources.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// AES with a key of the stand-in's own; what it encrypts it decrypts
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        /// <summary>
        /// The key comes from a fixed text rather than the store's security settings, as
        /// nopCommerce's does. Text encrypted by nopCommerce can't be decrypted here, nor the
        /// reverse.
        /// </summary>
        private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("Nop stand-in encryption key"));

        public string EncryptText(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)).ToArray());
        }

        public string DecryptText(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            var bytes = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = _key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }

    /// <summary>
    /// Files under the application's base directory
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(AppContext.BaseDirectory, path.Replace("~/", string.Empty).TrimStart('/'));

        public bool FileExists(string filePath) => File.Exists(filePath);

        public long FileLength(string path) => new FileInfo(path).Length;

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }

    public class Logger : Services.Logging.ILogger
    {
        private readonly ILogger<Logger> _logger;

        public Logger(ILogger<Logger> logger)
        {
            _logger = logger;
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            _logger.LogError(exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The notifications of the current request, shown by the host's layout
    /// </summary>
    public class NotificationService : INotificationService
    {
        public List<(bool success, string message)> Notifications { get; } = new();

        /// <summary>
        /// The encode argument is ignored and messages are stored as given. nopCommerce
        /// HTML-encodes the message when encode is true.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Notifications.Add((true, message));

        public void ErrorNotification(string message, bool encode = true) => Notifications.Add((false, message));
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly NopData _data;

        public WebHelper(IHttpContextAccessor httpContextAccessor, NopData data)
        {
            _httpContextAccessor = httpContextAccessor;
            _data = data;
        }

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        public string GetStoreLocation() => Request == null ? _data.Stores[0].Url : $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";

        public string GetCurrentRequestProtocol() => Request?.Scheme ?? "http";

        public T QueryString<T>(string name)
        {
            var value = Request?.Query[name].ToString();
            return string.IsNullOrEmpty(value) ? default : (T)NopData.FromText(value, typeof(T));
        }
    }

    /// <summary>
    /// One store and one customer, who is both shopper and admin; the admin's store scope is a generic attribute
    /// </summary>
    public class WorkContext : IWorkContext, IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private readonly NopData _data;
        private readonly IGenericAttributeService _genericAttributeService;

        public WorkContext(NopData data, IGenericAttributeService genericAttributeService)
        {
            _data = data;
            _genericAttributeService = genericAttributeService;
        }

        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(_data.Customers[0]);

        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_data.Stores[0]);

        public Task<int> GetActiveStoreScopeConfigurationAsync() => _genericAttributeService.GetAttributeAsync<int>(_data.Customers[0], StoreScopeAttribute);
    }

    /// <summary>
    /// Look-ups and updates of the stored entities
    /// </summary>
    public class StoreService : IStoreService, IProductService, IAddressService, ICustomerService, ICountryService, IStateProvinceService,
        ICurrencyService, IPriceCalculationService, IGenericAttributeService, IPermissionService, IOrderService, ICheckoutAttributeParser
    {
        private readonly NopData _data;

        public StoreService(NopData data)
        {
            _data = data;
        }

        private static Task<T> Find<T>(List<T> list, int? id) where T : BaseEntity
        {
            lock (list)
                return Task.FromResult(list.FirstOrDefault(e => e.Id == id));
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => Find(_data.Stores, storeId);

        public Task<Product> GetProductByIdAsync(int productId) => Find(_data.Products, productId);

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) =>
            Task.FromResult<IList<Product>>(_data.Products.Where(p => productIds.Contains(p.Id)).ToList());

        public Task<Address> GetAddressByIdAsync(int addressId) => Find(_data.Addresses, addressId);

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Find(_data.Customers, customerId);

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => Find(_data.Addresses, customer.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => Find(_data.Addresses, customer.ShippingAddressId);

        public Task<Country> GetCountryByAddressAsync(Address address) => Find(_data.Countries, address?.CountryId);

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Find(_data.StateProvinces, address?.StateProvinceId);

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Find(_data.Currencies, currencyId);

        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) => Task.FromResult(amount * targetCurrency.Rate);

        /// <summary>
        /// The currency argument is ignored and every value is rounded to two places, midpoints to
        /// even. nopCommerce rounds by the rounding type of the given or working currency.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2));

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            _data.GenericAttributes[(entity.Id, key, storeId)] = NopData.ToText(value);
            return Task.CompletedTask;
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default) =>
            Task.FromResult(_data.GenericAttributes.TryGetValue((entity.Id, key, storeId), out var text) ? (TPropType)NopData.FromText(text, typeof(TPropType)) : defaultValue);

        public Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            lock (_data.Permissions)
                return Task.FromResult(_data.Permissions.Contains(permissionSystemName));
        }

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
        {
            lock (_data.Orders)
                return Task.FromResult(_data.Orders.FirstOrDefault(o => o.OrderGuid == orderGuid));
        }

        public Task<Order> GetOrderByAuthorizationTransactionIdAndPaymentMethodAsync(string authorizationTransactionId, string paymentMethodSystemName)
        {
            lock (_data.Orders)
                return Task.FromResult(_data.Orders.FirstOrDefault(o => o.AuthorizationTransactionId == authorizationTransactionId && o.PaymentMethodSystemName == paymentMethodSystemName));
        }

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        {
            lock (_data.OrderItems)
                return Task.FromResult<IList<OrderItem>>(_data.OrderItems.Where(i => i.OrderId == orderId).ToList());
        }

        /// <summary>
        /// This does nothing, unlike nopCommerce, which writes the order to the database. The
        /// lookups here hand out the stored Order objects themselves, so changes to them are
        /// already kept.
        /// </summary>
        public Task UpdateOrderAsync(Order order) => Task.CompletedTask;

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _data.Add(_data.OrderNotes, orderNote);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Parses nopCommerce's attribute XML: &lt;Attributes&gt;&lt;CheckoutAttribute ID="1"&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;2&lt;/Value&gt;...
        /// </summary>
        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseCheckoutAttributeValues(string attributesXml)
        {
            if (string.IsNullOrEmpty(attributesXml))
                yield break;

            foreach (var element in XElement.Parse(attributesXml).Elements("CheckoutAttribute"))
            {
                var attribute = await Find(_data.CheckoutAttributes, (int)element.Attribute("ID"));
                if (attribute == null)
                    continue;

                var valueIds = element.Elements("CheckoutAttributeValue").Select(v => (int)v.Element("Value")).ToList();
                yield return (attribute, Values(valueIds));
            }
        }

        private async IAsyncEnumerable<CheckoutAttributeValue> Values(List<int> valueIds)
        {
            foreach (var id in valueIds)
                if (await Find(_data.CheckoutAttributeValues, id) is { } value)
                    yield return value;
        }
    }

    /// <summary>
    /// A flat tax rate on products; fees and checkout attributes are not taxed
    /// </summary>
    public class TaxService : ITaxService
    {
        private readonly NopData _data;
        private readonly TaxSettings _taxSettings;

        public TaxService(NopData data, TaxSettings taxSettings)
        {
            _data = data;
            _taxSettings = taxSettings;
        }

        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        {
            var rate = _data.TaxRate;
            if (includingTax && !_taxSettings.PricesIncludeTax)
                price = Math.Round(price * (100 + rate) / 100, 2);
            else if (!includingTax && _taxSettings.PricesIncludeTax)
                price = Math.Round(price * 100 / (100 + rate), 2);
            return Task.FromResult((price, rate));
        }

        public Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer) =>
            Task.FromResult((cav.PriceAdjustment, 0m));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, 0m));
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly NopData _data;

        public ShoppingCartService(NopData data)
        {
            _data = data;
        }

        private Product Product(ShoppingCartItem item) => _data.Products.First(p => p.Id == item.ProductId);

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            lock (_data.Cart)
                return Task.FromResult<IList<ShoppingCartItem>>(_data.Cart.Where(i => i.CustomerId == customer.Id
                    && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)).ToList());
        }

        public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart) => Task.FromResult(shoppingCart.Any(i => Product(i).IsRecurring));

        public Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var products = shoppingCart.Select(Product).Where(p => p.IsRecurring).ToList();
            // A cart with no recurring product also gets this conflict error here. nopCommerce
            // returns an empty error with zero cycle values in that case.
            if (products.Select(p => (p.RecurringCycleLength, p.RecurringCyclePeriod, p.RecurringTotalCycles)).Distinct().Count() != 1)
                return Task.FromResult(("Your cart has auto-ship (recurring) items with conflicting shipment schedules.", 0, default(RecurringProductCyclePeriod), 0));

            return Task.FromResult((string.Empty, products[0].RecurringCycleLength, products[0].RecurringCyclePeriod, products[0].RecurringTotalCycles));
        }

        public Task<(decimal unitPrice, decimal discountAmount)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts) =>
            Task.FromResult((Product(shoppingCartItem).Price, 0m));
    }

    /// <summary>
    /// Cart total = products (excl tax) + tax + shipping + checkout attributes + the selected payment method's fee
    /// </summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly NopData _data;
        private readonly ITaxService _taxService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly IServiceProvider _serviceProvider;

        public OrderTotalCalculationService(NopData data, ITaxService taxService, IGenericAttributeService genericAttributeService,
            ICheckoutAttributeParser checkoutAttributeParser, IServiceProvider serviceProvider)
        {
            _data = data;
            _taxService = taxService;
            _genericAttributeService = genericAttributeService;
            _checkoutAttributeParser = checkoutAttributeParser;
            _serviceProvider = serviceProvider;
        }

        private Customer CartCustomer(IList<ShoppingCartItem> cart) => _data.Customers.FirstOrDefault(c => c.Id == cart.FirstOrDefault()?.CustomerId) ?? _data.Customers[0];

        public async Task<decimal> GetSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var total = decimal.Zero;
            foreach (var item in cart)
            {
                var product = _data.Products.First(p => p.Id == item.ProductId);
                total += (await _taxService.GetProductPriceAsync(product, product.Price, includingTax, null)).price * item.Quantity;
            }

            var customer = CartCustomer(cart);
            var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, _data.Stores[0].Id);
            await foreach (var (attribute, values) in _checkoutAttributeParser.ParseCheckoutAttributeValues(attributesXml))
                await foreach (var value in values)
                    total += (await _taxService.GetCheckoutAttributePriceAsync(attribute, value, includingTax, customer)).price;

            return total;
        }

        public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart)
        {
            var tax = await GetSubTotalAsync(cart, true) - await GetSubTotalAsync(cart, false);
            return (tax, new SortedDictionary<decimal, decimal> { [_data.TaxRate] = tax });
        }

        public Task<(decimal? shippingTotal, decimal taxRate)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax) =>
            Task.FromResult<(decimal?, decimal)>((cart.Any() ? _data.ShippingRate : decimal.Zero, decimal.Zero));

        public async Task<decimal> GetTotalWithoutPaymentFeeAsync(IList<ShoppingCartItem> cart) =>
            await GetSubTotalAsync(cart, true) + (await GetShoppingCartShippingTotalAsync(cart, false)).shippingTotal.Value;

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart)
        {
            var customer = CartCustomer(cart);
            var paymentMethod = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, _data.Stores[0].Id);
            var fee = string.IsNullOrEmpty(paymentMethod) ? decimal.Zero : await _serviceProvider.GetRequiredService<IPaymentService>().GetAdditionalHandlingFeeAsync(cart, paymentMethod);

            return (await GetTotalWithoutPaymentFeeAsync(cart) + fee, decimal.Zero);
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            usePercentage ? Math.Round(await GetTotalWithoutPaymentFeeAsync(cart) * fee / 100, 2) : fee;
    }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly NopData _data;
        private readonly PaymentSettings _paymentSettings;
        private readonly IServiceProvider _serviceProvider;

        public PaymentPluginManager(NopData data, PaymentSettings paymentSettings, IServiceProvider serviceProvider)
        {
            _data = data;
            _paymentSettings = paymentSettings;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Creates the plugin of the descriptor, installed or not
        /// </summary>
        public IPlugin Instance(PluginDescriptor descriptor)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
        {
            var descriptor = _data.Plugins.FirstOrDefault(p => p.Installed && p.SystemName == systemName);
            return Task.FromResult(descriptor == null ? null : Instance(descriptor) as IPaymentMethod);
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            _paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName);
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;

        public PaymentService(IPaymentPluginManager paymentPluginManager)
        {
            _paymentPluginManager = paymentPluginManager;
        }

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            return paymentMethod == null ? decimal.Zero : Math.Max(decimal.Zero, Math.Round(await paymentMethod.GetAdditionalHandlingFeeAsync(cart), 2));
        }
    }

    /// <summary>
    /// Places an order from the customer's cart, and changes its payment status
    /// </summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly NopData _data;
        private readonly OrderTotalCalculationService _orderTotalCalculationService;
        private readonly ITaxService _taxService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPaymentService _paymentService;
        private readonly IGenericAttributeService _genericAttributeService;

        public OrderProcessingService(NopData data, IOrderTotalCalculationService orderTotalCalculationService, ITaxService taxService,
            IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IGenericAttributeService genericAttributeService)
        {
            _data = data;
            _orderTotalCalculationService = (OrderTotalCalculationService)orderTotalCalculationService;
            _taxService = taxService;
            _paymentPluginManager = paymentPluginManager;
            _paymentService = paymentService;
            _genericAttributeService = genericAttributeService;
        }

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = _data.Customers.First(c => c.Id == processPaymentRequest.CustomerId);
            List<ShoppingCartItem> cart;
            lock (_data.Cart)
                cart = _data.Cart.Where(i => i.CustomerId == customer.Id && i.StoreId == processPaymentRequest.StoreId && i.ShoppingCartType == ShoppingCartType.ShoppingCart).ToList();

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (!cart.Any() || paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
            {
                result.Errors.Add(cart.Any() ? "Payment method couldn't be loaded" : "Cart is empty");
                return result;
            }

            var processPaymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!processPaymentResult.Success)
            {
                result.Errors = processPaymentResult.Errors;
                return result;
            }

            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
            var shipping = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false)).shippingTotal.Value;
            var order = _data.Add(_data.Orders, new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid == Guid.Empty ? Guid.NewGuid() : processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.ShippingAddressId,
                CustomerIp = customer.LastIpAddress,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                PaymentStatus = processPaymentResult.NewPaymentStatus,
                CheckoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, processPaymentRequest.StoreId),
                OrderSubtotalExclTax = await _orderTotalCalculationService.GetSubTotalAsync(cart, false),
                OrderTax = (await _orderTotalCalculationService.GetTaxTotalAsync(cart)).taxTotal,
                OrderShippingExclTax = shipping,
                OrderShippingInclTax = shipping,
                PaymentMethodAdditionalFeeExclTax = fee,
                PaymentMethodAdditionalFeeInclTax = fee,
                OrderTotal = await _orderTotalCalculationService.GetTotalWithoutPaymentFeeAsync(cart) + fee
            });
            order.CustomOrderNumber = order.Id.ToString();

            foreach (var item in cart)
            {
                var product = _data.Products.First(p => p.Id == item.ProductId);
                _data.Add(_data.OrderItems, new OrderItem
                {
                    OrderId = order.Id,
                    ProductId = product.Id,
                    Quantity = item.Quantity,
                    UnitPriceExclTax = (await _taxService.GetProductPriceAsync(product, product.Price, false, customer)).price,
                    UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, product.Price, true, customer)).price
                });
            }

            lock (_data.Cart)
                _data.Cart.RemoveAll(cart.Contains);

            result.PlacedOrder = order;
            return result;
        }

        /// <summary>
        /// This checks only the payment status. nopCommerce also refuses an order whose order
        /// status is Cancelled.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) =>
            order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public Task MarkOrderAsPaidAsync(Order order)
        {
            // This only sets the status. nopCommerce first throws when CanMarkOrderAsPaid is
            // false, then sets the paid date and adds an order note.
            order.PaymentStatus = PaymentStatus.Paid;
            return Task.CompletedTask;
        }

        public Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            return Task.CompletedTask;
        }
    }
}
