// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core;

/// <summary>One page of a list, with the size of the whole list.</summary>
public interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }

    int PageSize { get; }

    int TotalCount { get; }

    int TotalPages { get; }
}
