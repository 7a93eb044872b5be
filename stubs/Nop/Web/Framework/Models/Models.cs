// Stand-in for nopCommerce's base models and their grid extensions.
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Base model.
    /// </summary>
    public record BaseNopModel;

    /// <summary>
    /// Base model of an entity.
    /// </summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// Base model of a grid search (Page is 1-based).
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 15;

        /// <summary>
        /// Sets the first page and the grid's page size.
        /// </summary>
        public void SetGridPageSize(int pageSize = 15)
        {
            Page = 1;
            PageSize = pageSize;
        }
    }

    /// <summary>
    /// Base model of a grid page: the rows and the total count.
    /// </summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    /// <summary>
    /// Fills a grid model from a paged list.
    /// </summary>
    public static class PagedListModelExtensions
    {
        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction().ToList();
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);

            listModel.Data = data;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}
