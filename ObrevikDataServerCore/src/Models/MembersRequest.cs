/*
 * Requests one page of member values of a field in an index, optionally narrowed by a LogicFilter.
 * The three-argument constructor stores index, field and page and sets Type to Members, but leaves
 * Filter null; the empty one sets nothing.
 */
using Obrevik.DataServer.Core.Models.Select;
using System;

namespace Obrevik.DataServer.Core.Models
{
    public class MembersRequest
    {
        public MembersRequest()
        {
        }

        public MembersRequest(string index, Field field, int page)
        {
            this.Index = index;
            this.Type = RequestType.Members;
            this.Field = field;
            this.Page = page;
        }

        public string Index { get; set; }
        public RequestType Type { get; set; }
        public Field Field { get; set; }
        public LogicFilter Filter { get; set; }
        public int Page { get; set; }
    }
}
