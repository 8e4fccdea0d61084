// Stand-in for nopCommerce: written from how the plug-in calls it. Async LINQ over linq2db queries.
using System.Linq.Expressions;
using Nop.Core;
using LinqAsync = LinqToDB.Async.AsyncExtensions;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
    {
        return LinqAsync.ToListAsync(source, cancellationToken);
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
    {
        return LinqAsync.FirstOrDefaultAsync(source, cancellationToken);
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        return LinqAsync.FirstOrDefaultAsync(source, predicate, cancellationToken);
    }

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        return LinqAsync.AnyAsync(source, predicate, cancellationToken);
    }

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
    {
        return LinqAsync.CountAsync(source, cancellationToken);
    }

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        return LinqAsync.CountAsync(source, predicate, cancellationToken);
    }

    public static Task<TSource> MinAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
    {
        return LinqAsync.MinAsync(source, cancellationToken);
    }

    /// <summary>One page of the query, with the count of all its rows.</summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        // nopCommerce returns an empty page when source is null, while this stub has no such check
        // and sends the source straight to the count query.
        pageSize = Math.Max(pageSize, 1);
        var count = await LinqAsync.CountAsync(source);
        var items = await LinqAsync.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));

        return new PagedList<T>(items, pageIndex, pageSize, count);
    }
}
