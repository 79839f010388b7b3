// Stand-in for nopCommerce 4.70 Nop.Core: only the types and members the plugin calls.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetCurrentRequestProtocol();
        T QueryString<T>(string name);
    }

    public static class MimeTypes
    {
        public const string ApplicationXml = "application/xml";
        public const string TextPlain = "text/plain";
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>
    /// Resolves from the current request's services, else from the root provider
    /// </summary>
    public class NopEngine
    {
        private readonly IServiceProvider _serviceProvider;

        public NopEngine(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T Resolve<T>() where T : class
        {
            var httpContext = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext;
            return (httpContext?.RequestServices ?? _serviceProvider).GetService<T>();
        }
    }

    public static class EngineContext
    {
        /// <summary>
        /// In this stub this stays null until Create runs, unlike nopCommerce, whose Current
        /// creates the engine on first access.
        /// </summary>
        public static NopEngine Current { get; private set; }

        public static void Create(IServiceProvider serviceProvider)
        {
            Current = new NopEngine(serviceProvider);
        }
    }
}
