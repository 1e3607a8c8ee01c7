/*
 * Answers three kinds of request against a named index: the column schema, the distinct values
 * (members) of one column, and selects that return aggregations and/or raw rows. GetFieldsAsync
 * builds the schema and caches it per index; the other two methods call it first and validate the
 * request against it. Members and select results are built once, split into pages of up to 50000
 * items, and stored as a whole array in the per-index response cache under an MD5 of the index and
 * the serialized request. When there is more than one page, the array also goes into the temporary
 * response cache, which answers the later page requests. Data is reached only through LoadData,
 * which throws for an index that is unknown, still loading or failed.
 */
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models.Data;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;
using Obrevik.DataServer.Core.Comparators;
using Obrevik.DataServer.Core.JsonConverters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DataSchemaField = Obrevik.DataServer.Core.Models.SchemaField;
using System.Text.Json;

namespace Obrevik.DataServer.Core
{
    public class ObrevikApiServices: IApiService
    {
        private readonly ICacheManager _cacheManager;
        private readonly IDataStorage _dataStorage;
        private readonly ITemporaryResponseCache _temporaryResponseCache;
        private readonly IValidationService _validationService;
        private readonly IOptionsMonitor<DatasourceOptions> _dataSourceOptions;

        /// <summary>
        /// Page sizes for splitting results: 120000 members give three pages holding 50000, 50000
        /// and 20000.
        /// </summary>
        private const int MEMBERS_PAGE_SIZE = 50000;
        private const int SELECT_PAGE_SIZE = 50000;
        /// <summary>
        /// Built once and added to the serializer options that turn filters and queries into text
        /// for the cache keys below.
        /// </summary>
        private JsonConverter _nonLoopingJsonConverter = new NonLoopingJsonConverter().CreateConverter(typeof(List<Obrevik.DataServer.Core.Models.Select.BaseFilter>), null);

        public ObrevikApiServices(
            ICacheManager cacheManager,
            IDataStorage dataStorage,
            ITemporaryResponseCache temporaryResponseCache,
            IValidationService validationService,
            IOptionsMonitor<DatasourceOptions> dataSourceOptions
            )
        {
            _cacheManager = cacheManager;
            _dataStorage = dataStorage;
            _temporaryResponseCache = temporaryResponseCache;
            _validationService = validationService;
            _dataSourceOptions = dataSourceOptions;
        }

        public virtual async Task<Schema> GetFieldsAsync(string index)
        {
            // The schema key is the MD5 of the index name alone. Members and select keys hash
            // longer text, so they sit beside it in the same per-index cache.
            string key = Utils.CalculateMD5Hash(index);
            return await _cacheManager.GetOrAddResponseCache(index).GetOrCreateAsync(key, async cacheEntry =>
            {
                // Each entry counts as one unit. A MemoryCache with a SizeLimit counts entries
                // this way and rejects entries that have no size.
                cacheEntry.SetSize(1);

                Schema schema = new Schema();

                schema.Sorted = false;

                schema.Aggregations.Any = new List<string> { "count", "distinctcount" };
                schema.Aggregations.Date = new List<string> { "count", "distinctcount", "min", "max" };
                schema.Aggregations.Number = new List<string> { "sum", "average", "count", "distinctcount", "min", "max" };

                schema.Filters.Date = new SchemaFilterElement();
                schema.Filters.Number = new SchemaFilterElement();
                schema.Filters.String = new SchemaFilterElement();

                schema.Filters.Date.Members = true;
                schema.Filters.Date.Query = new List<string> { "equal", "not_equal", "after", "after_equal", "before", "before_equal", "between", "not_between", "last", "current", "next" };

                schema.Filters.Date.ValueQuery = new List<string> { "top", "bottom", "equal", "not_equal", "greater", "greater_equal", "less", "less_equal", "between", "not_between" };

                schema.Filters.Number.Members = true;
                schema.Filters.Number.Query = new List<string> { "equal", "not_equal", "greater", "greater_equal", "less", "less_equal", "between", "not_between" };
                schema.Filters.Number.ValueQuery = new List<string> { "top", "bottom", "equal", "not_equal", "greater", "greater_equal", "less", "less_equal", "between", "not_between" };

                schema.Filters.String.Members = true;
                schema.Filters.String.Query = new List<string> { "equal", "not_equal", "begin", "not_begin", "end", "not_end", "contain", "not_contain", "greater", "greater_equal", "less", "less_equal", "between", "not_between" };
                schema.Filters.String.ValueQuery = new List<string> { "top", "bottom", "equal", "not_equal", "greater", "greater_equal", "less", "less_equal", "between", "not_between" };

                schema.Filters.Advanced = true;

                // Any exception from LoadData propagates out of the factory to the caller.
                var rawData = await LoadData(index); 
                // One schema field per column, with the name and column type that the loaded data
                // reports.
                foreach (var pair in rawData.GetNameAndTypes())
                {
                    DataSchemaField field = new DataSchemaField();
                    field.UniqueName = pair.Key;
                    field.Type = pair.Value;
                    schema.Fields.Add(field);
                }

                return schema;
            });
        }

        public virtual async Task<MembersResponse> GetMembersAsync(string index, Models.Field field, int page, BaseFilter filter = null)
        {               
            var schema = await GetFieldsAsync(index);
            // Validation runs against the cached schema before any cache lookup or data access.
            _validationService.ValidateMembersRequest(schema, field, filter);

            // The key covers the index, the field name and the filter as JSON. A null filter
            // serializes as "null", so filtered and unfiltered requests get different keys.
            var hash = Utils.CalculateMD5Hash(
                    index +
                    field.UniqueName +
                    JsonSerializer.Serialize(filter, new JsonSerializerOptions()
                    {
                        Converters = { _nonLoopingJsonConverter }
                    })
                );
               
            // A multi-page result already in the temporary cache is served from there. Requesting
            // page 0 registers a new use and requesting the last page removes the entry; middle
            // pages are only read. With 3 pages: page 0 calls AddNewUsing, page 1 just reads, page
            // 2 calls Remove. The page must lie in 0..Length-1, or the array index throws.
            if (_temporaryResponseCache.TryGetValue(hash, out MembersResponse[] cachedResponse))
            {
                if (page == 0)
                {
                    _temporaryResponseCache.AddNewUsing(hash);
                }
                else if (page == cachedResponse.Length - 1)
                {
                    _temporaryResponseCache.Remove(hash);
                }
                return cachedResponse[page];
            }

            // On a miss, every page is built at once and cached under the same hash as the
            // temporary cache uses.
            var data = await _cacheManager.GetOrAddResponseCache(index).GetOrCreateAsync(hash, async cacheEntry =>
            {
                cacheEntry.SetSize(1);

                IDataStructure rawData = await LoadData(index);
                Dictionary<string, ColumnType> columnTypes = rawData.GetNameAndTypes();

                DataSlice dataSlice = new DataSlice(rawData);

                if (filter != null)
                {
                    // Members are taken from dataSlice.DataColumnIndexes after this call, so only
                    // rows that pass the filter contribute.
                    dataSlice.FilterData(filter);
                }

                List<object> members = null;
                bool membersSorted = false;

                // String columns are read as string. Every other column type is read as double?.
                if (columnTypes[field.UniqueName] == ColumnType.StringType)
                {
                    IDataColumn<string> dataColumn = dataSlice.Data.GetColumn<string>(field.UniqueName);
                    // Distinct keeps first-appearance order over the slice indexes, and a null
                    // cell becomes a member.
                    var stringMembers = dataSlice.DataColumnIndexes.Select(i => dataColumn[i]).Distinct().ToList();

                    if (stringMembers.Count != 0)
                    {
                        // Only the first distinct member is tested. If it matches a name in Month
                        // or ShortMonth (Enum.IsDefined compares names exactly, with case), the
                        // whole list is sorted with MonthComparator and flagged as sorted.
                        // Otherwise the list keeps its row order.
                        var firstMonth = stringMembers.First();
                        if (firstMonth != null)
                        {
                            if (Enum.IsDefined(typeof(Month), firstMonth) || Enum.IsDefined(typeof(ShortMonth), firstMonth))
                            {
                                stringMembers.Sort(new MonthComparator<string>());
                                membersSorted = true; 
                            }
                        }
                    }

                    members = stringMembers.ConvertAll(str => (object)str);
                }
                else
                {
                    IDataColumn<double?> dataColumn = dataSlice.Data.GetColumn<double?>(field.UniqueName);
                    // Values are boxed before Distinct. Boxed doubles compare by value, so equal
                    // numbers collapse into one member, and nulls collapse into one null.
                    members = dataSlice.DataColumnIndexes.Select(i => (object)dataColumn[i]).Distinct().ToList();
                }

                // Page count is the ceiling of count / page size: 120000 / 50000 = 2.4 gives 3.
                int totalPages = (int)(Math.Ceiling(members.Count / (double)MEMBERS_PAGE_SIZE));
                // Zero members give 0 pages. This bumps it to 1, so page 0 always exists, even if
                // empty.
                totalPages = totalPages == 0 ? 1 : totalPages;
                var membersPages = new MembersResponse[totalPages];
                for (var resultPage = 0; resultPage < totalPages; resultPage++)
                {
                    var membersPage = new MembersResponse();
                    membersPage.Sorted = membersSorted;
                    membersPage.Page = resultPage;
                    membersPage.PageTotal = totalPages;
                    var offsetMembers = resultPage * MEMBERS_PAGE_SIZE;
                    // The slice for page p is [p*50000, min(count, (p+1)*50000)). For 120000
                    // members, page 2 holds members 100000 to 119999.
                    for (int i = offsetMembers, length = Math.Min(members.Count, offsetMembers + MEMBERS_PAGE_SIZE); i < length; i++)
                    {
                        membersPage.Members.Add(members[i]);
                    }
                    membersPages[resultPage] = membersPage;
                }

                return membersPages;
            });

            MembersResponse membersResponse = data[page];
            // Only multi-page results are registered, so later page requests take the
            // temporary-cache path above with its use counting. A single page is served from the
            // response cache alone.
            if (data.Length > 1)
            {
                _temporaryResponseCache.AddOrUpdate(hash, data);
            }
            return membersResponse;
        }

        /// <summary>
        /// Reads CurrentValue for every check, so changes to the index options are seen without
        /// restarting. Only an index that is present and neither Pending nor Failed reaches
        /// storage.
        /// </summary>
        private async Task<IDataStructure> LoadData(string index)
        {
            if (!_dataSourceOptions.CurrentValue.Indexes.ContainsKey(index))
            {
                throw new ObrevikApiException($"Index with name \"{index}\" was not found.");
            }
            else if (_dataSourceOptions.CurrentValue.Indexes[index].LoadingStatus == LoadingStatus.Pending)
            {
                throw new ObrevikApiException($"Index with name \"{index}\" is currently loading. Please try again later.");
            }
            else if (_dataSourceOptions.CurrentValue.Indexes[index].LoadingStatus == LoadingStatus.Failed)
            {
                throw new ObrevikApiException($"Index with name \"{index}\" is unavailable.");
            }

            return await _dataStorage.GetOrAddAsync(index);
        }

        public virtual async Task<SelectResponse> GetAggregatedDataAsync(string index, Query query, int page)
        {               
            var schema = await GetFieldsAsync(index);
            // Validation happens before hashing, so invalid queries never reach the caches.
            _validationService.ValidateSelectRequest(schema, query);

            var hash = Utils.CalculateMD5Hash(
                    index +
                    JsonSerializer.Serialize(query, new JsonSerializerOptions()
                    {
                        Converters = { _nonLoopingJsonConverter }
                    })
                );

            if (_temporaryResponseCache.TryGetValue(hash, out SelectResponse[] resultsCache))
            {
                if (page == 0)
                {
                    _temporaryResponseCache.AddNewUsing(hash);
                }
                else if (page == resultsCache.Length - 1)
                {
                    _temporaryResponseCache.Remove(hash);
                }
                return resultsCache[page];
            }

            // Unlike GetMembersAsync, the data is loaded before the response-cache lookup. An
            // unavailable index therefore throws even when a cached response exists.
            IDataStructure rawData = await LoadData(index);

            // The factory is synchronous because rawData has already been loaded.
            SelectResponse[] results = _cacheManager.GetOrAddResponseCache(index).GetOrCreate(hash, cacheEntry =>
            {
                cacheEntry.SetSize(1);

                DataSlice dataSlice = new DataSlice(rawData);
                SelectResponse result = new SelectResponse();

                SelectResponse[] pages = null;

                if (query.Filter != null)
                {
                    dataSlice.FilterData(query.Filter);
                }

                // Aggregation runs only when both Aggs and Aggs.Values are given.
                if (query.Aggs != null && query.Aggs.Values != null)
                {
                    result.Aggs = new List<SelectResponseAggregation>();
                    if (query.Aggs.By != null)
                    {
                        // Null Rows and Cols are replaced with empty lists so Union and
                        // CalcByFields get lists. This changes the caller's query object after its
                        // hash was taken.
                        if (query.Aggs.By.Rows == null)
                        {
                            query.Aggs.By.Rows = new List<Obrevik.DataServer.Core.Models.Field>();
                        }
                        if (query.Aggs.By.Cols == null)
                        {
                            query.Aggs.By.Cols = new List<Obrevik.DataServer.Core.Models.Field>();
                        }

                        // If the filter left no rows, the aggregation list stays empty, with no
                        // grand total.
                        if (dataSlice.DataColumnIndexes.Count() != 0)
                        {
                            var rowsCells = new List<SelectResponseAggregation>();
                            // Union drops a field that appears in both Rows and Cols, by unique
                            // name.
                            List<Obrevik.DataServer.Core.Models.Field> dimensionFields = query.Aggs.By.Rows.Union(query.Aggs.By.Cols, new FieldComparator()).ToList();
                            // rowsCells is filled through the ref parameter.
                            dataSlice.CalcByFields(dimensionFields, query.Aggs.By.Cols, query.Aggs.Values, ref rowsCells, null);
                            result.Aggs = rowsCells;

                            // The grand total over all filtered rows is appended after the
                            // per-dimension cells, as the last element.
                            result.Aggs.Add(dataSlice.CalcValues(query.Aggs.Values));
                        }
                        else
                        {
                            result.Aggs = new List<SelectResponseAggregation>();
                        }
                    }
                    else
                    {
                        // Without By, the result is a single aggregation over every filtered row.
                        result.Aggs.Add(dataSlice.CalcValues(query.Aggs.Values));
                    }   
                    
                    // Same paging as members: 120001 aggregation cells give 3 pages, and the last
                    // page holds 20001 cells.
                    int totalPagesAggs = (int)Math.Ceiling(result.Aggs.Count / (double)SELECT_PAGE_SIZE );
                    totalPagesAggs = totalPagesAggs == 0 ? 1 : totalPagesAggs;
                    pages = new SelectResponse[totalPagesAggs];
                    for (var resultPage = 0; resultPage < totalPagesAggs; resultPage++)
                    {
                        var aggPage = new SelectResponse();
                        aggPage.Page = resultPage;
                        aggPage.PageTotal = totalPagesAggs;
                        var offsetAggs = resultPage * SELECT_PAGE_SIZE;
                        // The amount is the smaller of what remains and a full page, so GetRange
                        // never runs past the end.
                        var amountAggs = Math.Min(result.Aggs.Count - offsetAggs, SELECT_PAGE_SIZE);
                        aggPage.Aggs = result.Aggs.GetRange(offsetAggs, amountAggs);
                        pages[resultPage] = aggPage;
                    }
                }

                // When Fields is also set, the pages built here replace the aggregation pages.
                // Each hits page then carries the whole result.Aggs list.
                if (query.Fields != null)
                {
                    result.Fields = new List<Obrevik.DataServer.Core.Models.Field>();
                    foreach (var field in query.Fields)
                    {
                        result.Fields.Add(field);
                    }

                    result.Hits = new List<List<object>>();

                    // A Limit of 0 means every filtered row; otherwise the row count is capped, so
                    // Limit 100 over 40 rows gives 40.
                    int rowCount = query.Limit == 0 ? dataSlice.DataColumnIndexes.Count() : Math.Min(query.Limit, dataSlice.DataColumnIndexes.Count());
                    // Sorting the slice's index array in place makes hits follow the rows' stored
                    // order rather than the order the filter produced.
                    Array.Sort(dataSlice.DataColumnIndexes);
                    for (int i = 0; i < rowCount; i++)
                    {
                        var row = new List<object>();
                        query.Fields.ForEach(field =>
                        {
                            // The field's type from the query, not from the schema, decides
                            // whether the column is read as string or double?.
                            if (field.Type == ColumnType.StringType)
                            {
                                row.Add(dataSlice.Data.GetColumn<string>(field.UniqueName)[dataSlice.DataColumnIndexes[i]]);
                            }
                            else
                            {
                                row.Add(dataSlice.Data.GetColumn<double?>(field.UniqueName)[dataSlice.DataColumnIndexes[i]]);
                            }
                        });
                        result.Hits.Add(row);
                    }

                    int totalPagesHits = (int)Math.Ceiling(result.Hits.Count / (double)SELECT_PAGE_SIZE);
                    totalPagesHits = totalPagesHits == 0 ? 1 : totalPagesHits;
                    pages = new SelectResponse[totalPagesHits];
                    for (var resultPage = 0; resultPage < totalPagesHits; resultPage++)
                    {
                        var selectPage = new SelectResponse();
                        selectPage.Page = resultPage;
                        selectPage.PageTotal = totalPagesHits;
                        selectPage.Fields = result.Fields;
                        // Every hits page shares the same Fields list and the full Aggs list,
                        // which is null when no aggregation was requested.
                        selectPage.Aggs = result.Aggs;
                        var offsetHits = resultPage * SELECT_PAGE_SIZE;
                        var amountHits = Math.Min(result.Hits.Count - offsetHits, SELECT_PAGE_SIZE);
                        selectPage.Hits = result.Hits.GetRange(offsetHits, amountHits);
                        pages[resultPage] = selectPage;
                    }
                }
                return pages;
            });

            SelectResponse selectResponse = results[page];
            if (results.Length > 1)
            {
                // As with members, only multi-page results enter the temporary cache for the
                // follow-up page requests.
                _temporaryResponseCache.AddOrUpdate(hash, results);
            }

            return selectResponse;
        }
    }
}
