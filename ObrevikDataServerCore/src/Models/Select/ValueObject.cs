/*
 * Holds a filter value in one of four slots: list of strings, list of numbers, string or number.
 * Each constructor fills only the slot matching its argument type, and ValuesJsonConverter handles
 * its JSON.
 */
using Obrevik.DataServer.Core.Extensions;
using Obrevik.DataServer.Core.JsonConverters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Models.Select
{
    [JsonConverter(typeof(ValuesJsonConverter))]
    public class ValueObject
    {
        public ValueObject()
        {
        }
        public ValueObject(List<string> value)
        {
            this.ListStringValue = value;
        }
        public ValueObject(List<double?> value)
        {
            this.ListNumberValue = value;
        }
        public ValueObject(string value)
        {
            this.StringValue = value;
        }
        public ValueObject(double? value)
        {
            this.NumberValue = value;
        }
        /// <summary>
        /// Dates are stored in the number slot through ToUnixTimestamp, so a date is carried like
        /// any number. The argument must not be null, because the cast to DateTime throws
        /// InvalidOperationException on null.
        /// </summary>
        public ValueObject(System.DateTime? value)
        {
            this.NumberValue = ((System.DateTime)value).ToUnixTimestamp();
        }

        public List<string> ListStringValue { get; set; }
        public List<double?> ListNumberValue { get; set; }
        public string StringValue { get; set; }
        public double? NumberValue { get; set; }
    }
}
