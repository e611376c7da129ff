/*
 * Pairs store entries with zero-based paging data: the From factories wrap all entries as one page
 * or cut out one page with Skip and Take, returning the shared Empty instance for empty input,
 * non-positive sizes or pages past the end.
 */
using static System.Linq.Enumerable;
using StorePlugin.Stores;

namespace StorePlugin;

internal class PagedStoreRecords(int totalCount, int pageIndex, int pageSize, IEnumerable<IStoreEntry>? records)
{
    public int TotalCount { get; set; } = totalCount;
    public int PageIndex { get; set; } = pageIndex;
    public int PageSize { get; set; } = pageSize;
    /// <summary>
    /// Rounds up, so 25 records at size 10 give 3 pages; a size of zero, as in Empty, gives 0
    /// instead of dividing by zero.
    /// </summary>
    public int TotalPages => PageSize <= 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);
    /// <summary>
    /// PageIndex is zero-based, so with 3 pages the last index is 2.
    /// </summary>
    public bool HasNextPage => PageIndex < TotalPages - 1;
    public bool HasPreviousPage => PageIndex > 0;
    public IEnumerable<IStoreEntry>? Records { get; set; } = records;

    public static PagedStoreRecords From(IEnumerable<IStoreEntry> records)
    {
        if (records == null || !records.Any())
        {
            return Empty;
        }

        return new PagedStoreRecords(records.Count(), 0, records.Count(), records);
    }

    public static PagedStoreRecords From(IEnumerable<IStoreEntry> records, int pageSize, int pageNumber)
    {
        if (records == null || !records.Any() || pageSize <= 0 || pageNumber < 0)
        {
            return Empty;
        }

        int totalCount = records.Count();
        int totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

        if (pageNumber >= totalPages)
        {
            return Empty;
        }

        var pagedRecords = records.Skip(pageNumber * pageSize).Take(pageSize);
        return new PagedStoreRecords(totalCount, pageNumber, pageSize, pagedRecords);
    }

    public static PagedStoreRecords Empty { get; } = new PagedStoreRecords(
        0,
        0,
        0,
        []
    );
}
