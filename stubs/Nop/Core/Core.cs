// Stand-in for nopCommerce's Nop.Core basics: base entity, helpers, paged list, work context and web helper.
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Core
{
    /// <summary>
    /// Base class of the entities.
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Common helper.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Cuts a string to the maximum length.
        /// </summary>
        public static string EnsureMaximumLength(string str, int maxLength)
        {
            return string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];
        }
    }

    /// <summary>
    /// A page of a list.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }

        int PageSize { get; }

        int TotalCount { get; }
    }

    /// <summary>
    /// A page of a list.
    /// </summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> items, int pageIndex, int pageSize, int totalCount)
            : base(items)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; }

        public int PageSize { get; }

        public int TotalCount { get; }
    }

    /// <summary>
    /// The context of the current request.
    /// </summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    /// <summary>
    /// The current customer is always the store's administrator (the first customer).
    /// </summary>
    public class WorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;

        public WorkContext(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            return await _customerRepository.Table.OrderBy(customer => customer.Id).FirstOrDefaultAsync();
        }
    }

    /// <summary>
    /// Web helper.
    /// </summary>
    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    /// <summary>
    /// Gives the store URL from the configuration ("Store:Url").
    /// </summary>
    public class WebHelper : IWebHelper
    {
        private readonly IConfiguration _configuration;

        public WebHelper(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetStoreLocation()
        {
            return (_configuration["Store:Url"] ?? "http://127.0.0.1/").TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a settings class.
    /// </summary>
    public interface ISettings
    {
    }
}
