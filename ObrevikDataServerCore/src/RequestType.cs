using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Specifies the data server's API method that needs to be executed. 
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RequestType
	{
		/// <summary>
		/// Serialized by name, e.g. "Fields", rather than by number.
		/// </summary>
		Fields,
        Members,
        Select,
        Handshake
	}
}
