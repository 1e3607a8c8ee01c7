using Obrevik.DataServer.Core.JsonConverters;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Specifies data column type.
    /// </summary>
	[JsonConverter(typeof(ColumnTypeJsonConverter))]
    public enum ColumnType
    {
        /// <summary>
        /// Unspecified column type.
        /// </summary>
        None = 0,

        /// <summary>
        /// Column contains string data.
        /// </summary>
        StringType = 1,

        /// <summary>
        /// Column contains realnumber data.
        /// </summary>
        DoubleType = 2,

        /// <summary>
        /// Column contains date data.
        /// </summary>
        DateType = 3
    }
}
