/*
 * Serialized by member name, so JSON carries String, Number or Date.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DataType
	{
		String,
		Number,
		Date
	}
}
