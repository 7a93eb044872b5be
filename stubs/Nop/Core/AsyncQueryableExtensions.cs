// Stand-in for nopCommerce's async query extensions (System.Linq), running on linq2db's async extensions.
using System.Linq.Expressions;
using Nop.Core;

namespace System.Linq
{
    /// <summary>
    /// Async query extensions.
    /// </summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source)
        {
            return LinqToDB.Async.AsyncExtensions.ToListAsync(source);
        }

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null)
        {
            return predicate == null
                ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source)
                : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);
        }

        public static Task<int> CountAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null)
        {
            return predicate == null
                ? LinqToDB.Async.AsyncExtensions.CountAsync(source)
                : LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate);
        }

        /// <summary>
        /// Reads one page of the query.
        /// </summary>
        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            // This stub always reads both the total count and the page. nopCommerce's version also
            // takes a flag that asks for the count alone.
            pageSize = Math.Max(pageSize, 1);
            var count = await source.CountAsync();
            var items = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();

            return new PagedList<T>(items, pageIndex, pageSize, count);
        }

        /// <summary>
        /// Projects each element through an async selector.
        /// </summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
