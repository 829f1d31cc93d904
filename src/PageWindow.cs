/*
 * Computes the half-open range [Start, EndExclusive) for one page of a list, after clamping every
 * input. For example, 20 rows at 8 per page with page 5 requested give 3 pages, page clamped to 2,
 * range 16–20 and label "17-20 of 20".
 */
using System;

namespace MorePlayersPlus
{
    /// <summary>
    /// One screenful of a list that may be longer than the screen.
    /// Pure arithmetic, so nothing here can throw inside a game frame.
    /// </summary>
    internal readonly struct PageWindow
    {
        private PageWindow(int total, int start, int endExclusive, int page, int pageCount)
        {
            Total = total;
            Start = start;
            EndExclusive = endExclusive;
            Page = page;
            PageCount = pageCount;
        }

        internal int Total
        {
            get;
        }

        internal int Start
        {
            get;
        }

        internal int EndExclusive
        {
            get;
        }

        internal int Page
        {
            get;
        }

        internal int PageCount
        {
            get;
        }

        internal bool IsPaged => PageCount > 1;

        internal bool Contains(int index) => index >= Start && index < EndExclusive;

        internal string Label => Total == 0 ? "0 of 0" : $"{Start + 1}-{EndExclusive} of {Total}";

        internal static PageWindow Compute(int total, int rowsPerPage, int requestedPage)
        {
            int count = Math.Max(0, total);
            int perPage = Math.Max(1, rowsPerPage);
            // Ceiling division with a minimum of one page, so an empty list still has page 0,
            // Start = EndExclusive = 0 and IsPaged false.
            int pageCount = Math.Max(1, (count + perPage - 1) / perPage);
            int page = Math.Min(Math.Max(requestedPage, 0), pageCount - 1);
            int start = page * perPage;
            int end = Math.Min(count, start + perPage);
            return new PageWindow(count, start, end, page, pageCount);
        }
    }
}
