// Replaces Kendo.Mvc's server side (Kendo.Mvc.UI): the grid request, its model binder and the result.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Mvc;

namespace Kendo.Mvc.UI
{
    /// <summary>A grid read: the page (from 1), its size (0 = all rows) and the sort order.</summary>
    public class DataSourceRequest
    {
        public int Page { get; set; }

        public int PageSize { get; set; }

        public IList<SortDescriptor> Sorts { get; set; }
    }

    /// <summary>One sort key: a property name of the source items and its direction.</summary>
    public class SortDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>What a grid read returns to the browser.</summary>
    public class DataSourceResult
    {
        public IEnumerable Data { get; set; }

        public int Total { get; set; }
    }

    /// <summary>Binds a DataSourceRequest from the posted form or the query string.</summary>
    public class DataSourceRequestAttribute : CustomModelBinderAttribute
    {
        public override IModelBinder GetBinder()
        {
            return new DataSourceRequestModelBinder();
        }
    }

    /// <summary>
    /// Reads Kendo's field names: page, pageSize and sort ("Field-asc~Other-desc").
    /// </summary>
    public class DataSourceRequestModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = new DataSourceRequest { Page = 1, Sorts = new List<SortDescriptor>() };
            int number;
            if (int.TryParse(Read(bindingContext, "page"), out number) && number > 0)
                request.Page = number;
            if (int.TryParse(Read(bindingContext, "pageSize"), out number) && number > 0)
                request.PageSize = number;

            var sort = Read(bindingContext, "sort");
            if (!string.IsNullOrEmpty(sort))
            {
                foreach (var part in sort.Split('~'))
                {
                    // The member name may itself hold '-', so the direction is taken after the last one.
                    var dash = part.LastIndexOf('-');
                    var member = dash < 0 ? part : part.Substring(0, dash);
                    if (member.Length == 0)
                        continue;
                    request.Sorts.Add(new SortDescriptor
                    {
                        Member = member,
                        SortDirection = dash >= 0 && part.Substring(dash + 1) == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending
                    });
                }
            }

            return request;
        }

        private static string Read(ModelBindingContext context, string name)
        {
            var value = context.ValueProvider.GetValue(name);
            return value == null ? null : value.AttemptedValue;
        }
    }
}
