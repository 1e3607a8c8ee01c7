using System;

namespace Obrevik.DataServer.Core.Parsers
{
    /// <summary>
    /// Defaults are a double quote for enclosure and a comma as delimiter; Parse overrides only the
    /// delimiter.
    /// </summary>
    public class CSVSerializerOptions
    {
        /// <summary>
        /// Character used for field enclosement
        /// </summary>
        public Char FieldEnclosureToken { get; set; } = '"';

        /// <summary>
        /// Character used for separation of fields
        /// </summary>
        public Char Delimiter { get; set; } = ',';
    }
}
