/*
 * Carries one page of member values with a Sorted flag, the current page and the page total.
 * MembersResponseJsonConverter handles its JSON, and Members starts as an empty list of untyped
 * values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Obrevik.DataServer.Core.JsonConverters;

namespace Obrevik.DataServer.Core.Models.Members
{
    [JsonConverter(typeof(MembersResponseJsonConverter))]
    public class MembersResponse
    {
        public MembersResponse()
        {
            Members = new List<object>();
        }

        public List<object> Members { get; set; }
        public bool Sorted { get; set; }
        public int Page { get; set; }
        public int PageTotal { get; set; }
    }
}
