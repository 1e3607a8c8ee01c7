using System;
using System.Collections.Generic;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Class to hold datasource information
    /// </summary>
    public class DatasourceOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatasourceOptions"/> class.
        /// </summary>
        public DatasourceOptions()
        {
            // Indexes starts empty rather than null, so entries can be added without a null check.
            Indexes = new();
        }

        /// <summary>
        /// Gets or sets the indexes - dictionary of pairs: [key - IndexOptions].
        /// </summary>
        /// <value>
        /// The indexes.
        /// </value>
        public Dictionary<string, IndexOptions> Indexes { get; set; }
    }

    /// <summary>
    /// This is the base settings for one index. Type tells the sources apart: "json", "csv" or
    /// "database". Mapping and RefreshTime stay null unless set.
    /// </summary>
    public class IndexOptions
    {
        /// <summary>
        /// Gets or sets the type of data source (json/csv/database/...)
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the status of index in data provider.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the loading status of index.
        /// </summary>
        /// <value>
        /// The loading status.
        /// </value>
        public LoadingStatus LoadingStatus { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the error message link.
        /// </summary>
        /// <value>
        /// The error message link.
        /// </value>
        public string ErrorMessageLink { get; set; }

        /// <summary>
        /// Gets or sets the refresh time - after this time a new query will be executed by data provider
        /// </summary>
        /// <value>
        /// The refresh time.
        /// </value>
        public int? RefreshTime { get; set; }

        /// <summary>
        /// Gets the mapping for columns.
        /// </summary>
        /// <value>
        /// The mapping - dictionary with key - is a column name in this collection and the value - column name in query.
        /// </value>
        public Dictionary<string, MappingObject> Mapping { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="IndexOptions"/> class.
        /// </summary>
        public IndexOptions()
        {
        }

        /// <summary>
        /// Subclasses pass their fixed Type tag through this constructor.
        /// </summary>
        public IndexOptions(string type)
        {
            this.Type = type;
        }
    }

    public class JsonIndexOptions: IndexOptions
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Type is fixed to "json", and Path stays null until it is set.
        /// </summary>
        public JsonIndexOptions(): base("json")
        {
        }

        public JsonIndexOptions(string path): base("json")
        {
            Path = path;
        }
    }

    /// <summary>
    /// By default the delimiter and the thousands separator are both a comma, while the decimal
    /// separator is a dot.
    /// </summary>
    public class CsvIndexOptions : IndexOptions
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the delimiter char.
        /// </summary>
        /// <value>
        /// The delimiter char.
        /// </value>
        public char Delimiter { get; set; } = ',';

        /// <summary>
        /// The decimal separator
        /// </summary>
        /// <value>
        /// The decimal separator.
        /// </value>
        public char DecimalSeparator { get; set; } = '.';

        /// <summary>
        /// Gets or sets the thousands separator char.
        /// </summary>
        /// <value>
        /// The thousands separator.
        /// </value>
        public char ThousandsSeparator { get; set; } = ',';

        /// <summary>
        /// This constructor relies on the property initializers for the separator defaults.
        /// </summary>
        public CsvIndexOptions(): base("csv")
        {
        }

        /// <summary>
        /// These values repeat the property initializers, so the two must be changed together.
        /// </summary>
        public CsvIndexOptions(string path): this(path, ',', '.', ',')
        {
        }

        public CsvIndexOptions(string path, char delimiter, char decimalSeparator, char thousandsSeparator): base("csv")
        {
            Path = path;
            Delimiter = delimiter;
            DecimalSeparator = decimalSeparator;
            ThousandsSeparator = thousandsSeparator;
        }
    }

    public class DatabaseIndexOptions : IndexOptions
    { 
        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        /// <value>
        /// The query.
        /// </value>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the type of the database.
        /// </summary>
        /// <value>
        /// The type of the database.
        /// </value>
        public string DatabaseType { get; set; }
        
        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        public string ConnectionString { get; set; }

        public DatabaseIndexOptions(): base("database")
        {
        }

        /// <summary>
        /// All three parameters are strings, so callers that swap the database type, connection
        /// string and query still compile.
        /// </summary>
        public DatabaseIndexOptions(string databaseType, string connectionString, string query): base("database")
        {
            ConnectionString = connectionString;
            DatabaseType = databaseType;
            Query = query;
        }
    }
}
