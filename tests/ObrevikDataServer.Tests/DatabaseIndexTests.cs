/*
 * Builds a three-row sales table on a live PostgreSQL or MariaDB server, then creates database
 * indexes over it and checks the column types, the aggregates and the errors that come back.
 * CreateSalesTable must run before Create, since each test drops and refills the same table.
 * Create sends an index request through the shared Indexes host, and WaitFor polls until the index
 * reaches the named status. A failing query still adds an index, which ends as failed with the SQL
 * in its error. A connection that cannot open is refused at once with a 400, and no index is
 * added.
 */
using System.Data;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.Models.Select;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

/// <summary>
/// Database indexes over the PostgreSQL and MariaDB servers that run-tests.sh starts.
/// </summary>
public class DatabaseIndexTests : AdminHost
{
    /// <summary>
    /// An environment variable overrides each default, so the same tests can point at other
    /// servers; the keys double as the databaseType strings passed to the index service.
    /// </summary>
    private static readonly Dictionary<string, string> ConnectionStrings = new()
    {
        ["postgresql"] = Environment.GetEnvironmentVariable("OBREVIK_TEST_POSTGRESQL")
            ?? "Host=127.0.0.1;Port=5432;Database=obrevik_test;Username=obrevik;Password=obrevik",
        ["mariadb"] = Environment.GetEnvironmentVariable("OBREVIK_TEST_MARIADB")
            ?? "Server=127.0.0.1;Port=3306;Database=obrevik_test;User ID=obrevik;Password=obrevik"
    };

    private static void CreateSalesTable(string databaseType)
    {
        // The connection is opened once and shared by every Execute call below, and it is disposed
        // when the method returns.
        using var connection = new DatabaseConnectionFactory().GetDbConnection(ConnectionStrings[databaseType], databaseType);
        connection.Open();
        // Binds each name/value pair as a provider-neutral parameter, so the same SQL text works
        // with both database types.
        void Execute(string sql, params (string name, object value)[] parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            command.ExecuteNonQuery();
        }
        // Dropping first makes every run start from the same three rows, whatever an earlier test
        // left behind.
        Execute("DROP TABLE IF EXISTS obrevik_sales");
        Execute("CREATE TABLE obrevik_sales (country VARCHAR(20), price DECIMAL(10,2), sold_at TIMESTAMP NULL, sold_on DATE)");
        foreach (var (country, price, day) in new[] { ("Canada", 10.5m, 5), ("Canada", 2m, 6), ("USA", 4m, 7) })
        {
            // One soldAt parameter fills both sold_at and sold_on, so the TIMESTAMP and DATE
            // columns hold the same day for each row.
            Execute("INSERT INTO obrevik_sales VALUES (@country, @price, @soldAt, @soldAt)",
                ("country", country), ("price", price), ("soldAt", new DateTime(2020, 1, day)));
        }
    }

    /// <summary>
    /// A null connectionString falls back to the default for the database type; only the
    /// wrong-password test passes its own.
    /// </summary>
    private IResult Create(string name, string databaseType, string query, string connectionString = null) =>
        Indexes.GetIndexService("database").Create(new DatabaseOptionModel
        {
            IndexName = name,
            DatabaseType = databaseType,
            ConnectionString = connectionString ?? ConnectionStrings[databaseType],
            Query = query
        });

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mariadb")]
    public async Task ADatabaseIndexReadsTextNumbersAndTimestamps(string databaseType)
    {
        CreateSalesTable(databaseType);
        Assert.Equal(200, Create("sales", databaseType, "SELECT country, price, sold_at, sold_on FROM obrevik_sales").StatusCode);
        Assert.Equal(databaseType, (await WaitFor("sales", "enabled")).Type);

        var fields = (await Api.GetFieldsAsync("sales")).Fields;
        // DECIMAL comes back as DoubleType, and TIMESTAMP and DATE both map to DateType.
        Assert.Equal([ColumnType.StringType, ColumnType.DoubleType, ColumnType.DateType, ColumnType.DateType], fields.Select(field => field.Type));
        var query = new Query
        {
            Aggs = new Aggregation
            {
                By = new AggregationBy { Rows = [Field("country")] },
                Values = [new FieldFuncValue { Field = Field("price"), Func = "sum" }, new FieldFuncValue { Field = Field("sold_at"), Func = "min" },
                    new FieldFuncValue { Field = Field("sold_on"), Func = "max" }]
            }
        };
        var aggs = (await Api.GetAggregatedDataAsync("sales", query, 0)).Aggs;
        // Canada has rows at 10.5 and 2, so its sum is 12.5; USA has a single row at 4.
        Assert.Equal(12.5, aggs.Single(cell => Equals(cell.Keys?["country"], "Canada")).Values["price"]["sum"]);
        Assert.Equal(4, aggs.Single(cell => Equals(cell.Keys?["country"], "USA")).Values["price"]["sum"]);
        // The values are milliseconds since the Unix epoch at midnight of day 5 and day 7, the
        // earliest and latest days inserted.
        Assert.Equal(1578182400000, aggs.Last().Values["sold_at"]["min"]);
        Assert.Equal(1578355200000, aggs.Last().Values["sold_on"]["max"]);
    }

    [Fact]
    public async Task ARepeatedColumnNameIsNumberedAndAFailingQueryIsNamedInTheError()
    {
        CreateSalesTable("postgresql");
        Create("repeated", "postgresql", "SELECT country, country, country, price FROM obrevik_sales");
        await WaitFor("repeated", "enabled");
        // Repeats are numbered in order of appearance: the second country becomes country1, the
        // third country2, and price keeps its name.
        string[] names = ["country", "country1", "country2", "price"];
        Assert.Equal(names, (await Api.GetFieldsAsync("repeated")).Fields.Select(field => field.UniqueName));
        // The mapping is read twice through the same parser and gives these names both times.
        Assert.Equal(names, Indexes.GetDefaultMapping("repeated").Keys);
        Assert.Equal(names, Indexes.GetDefaultMapping("repeated").Keys);

        Create("broken", "postgresql", "SELECT * FROM obrevik_missing_table");
        var broken = await WaitFor("broken", "failed");
        // The index is still created and ends as failed, and its error message quotes the exact
        // query that failed.
        Assert.Contains("executing query \"SELECT * FROM obrevik_missing_table\"", broken.ErrorMessage);
    }

    [Fact]
    public void AConnectionThatCannotOpenAddsNoIndex()
    {
        // The text is inserted in front of the existing value, so Password=obrevik becomes
        // Password=wrongobrevik.
        var wrongPassword = ConnectionStrings["postgresql"].Replace("Password=", "Password=wrong");
        var error = Assert.IsType<ErrorModel>(Create("sales", "postgresql", "SELECT 1", wrongPassword));
        Assert.Equal(400, error.StatusCode);
        Assert.Contains("connectionString", error.Errors.Keys);
        // The failed open is reported under the connectionString key and leaves the index list
        // empty.
        Assert.Empty(Indexes.GetAllIndexes());
    }
}
