// Replaces Kendo.Mvc's server side (Kendo.Mvc.Extensions): sorting and paging of a grid's rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kendo.Mvc.UI;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>Sorts, counts and pages the rows as the request asks.</summary>
        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request)
        {
            return enumerable.Cast<object>().ToDataSourceResult(request, x => x);
        }

        /// <summary>
        /// Sorts by the source items' properties, counts and pages, and only then applies the
        /// selector, so the sort members need not survive the projection.
        /// </summary>
        public static DataSourceResult ToDataSourceResult<T, TResult>(this IEnumerable<T> enumerable, DataSourceRequest request, Func<T, TResult> selector)
        {
            var rows = (enumerable ?? Enumerable.Empty<T>()).ToList();
            IEnumerable<T> query = rows;
            IOrderedEnumerable<T> sorted = null;
            foreach (var sort in request.Sorts ?? new List<SortDescriptor>())
            {
                var member = sort.Member;
                // The property is looked up on each item's own type, since the untyped overload
                // passes object as T.
                Func<T, object> key = x => x == null ? null : x.GetType().GetProperty(member)?.GetValue(x, null);
                var descending = sort.SortDirection == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? query.OrderByDescending(key, Comparer<object>.Default) : query.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            if (sorted != null)
                query = sorted;

            if (request.PageSize > 0)
                query = query.Skip((Math.Max(request.Page, 1) - 1) * request.PageSize).Take(request.PageSize);

            return new DataSourceResult { Data = query.Select(selector).ToList(), Total = rows.Count };
        }
    }
}
