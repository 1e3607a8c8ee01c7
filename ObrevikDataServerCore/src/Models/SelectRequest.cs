/*
 * Requests one page of select results from an index. The three-argument constructor stores the
 * index, query and page and sets Type to Select, while the empty one sets nothing.
 */
using Obrevik.DataServer.Core.Models.Select;
using System;

namespace Obrevik.DataServer.Core.Models
{
    public class SelectRequest
    {
        public SelectRequest()
        {
        }

        public SelectRequest(string index, Query query, int page)
        {
            this.Index = index;
            this.Type = RequestType.Select;
            this.Query = query;
            this.Page = page;
        }

        public string Index { get; set; }
        public RequestType Type { get; set; }
        public Query Query { get; set; }
        public int Page { get; set; }
    }
}
