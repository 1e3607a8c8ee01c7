/*
 * Requests the field list of an index. The one-argument constructor also sets Type to Fields,
 * while the empty one sets nothing.
 */
using System;

namespace Obrevik.DataServer.Core.Models
{
    public class FieldsRequest
    {
        public FieldsRequest()
        {

        }

        public FieldsRequest(string index)
        {
            this.Index = index;
            this.Type = RequestType.Fields;
        }

        public string Index { get; set; }
        public RequestType Type { get; set; }
    }
}
