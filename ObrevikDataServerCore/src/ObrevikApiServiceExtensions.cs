using System.Collections.Generic;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;
using System.Linq;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Extension class for <see cref="IApiService"/>
    /// </summary>
    public static class ObrevikApiServiceExtensions
    {
        #region Get Fields

        /// <summary>
        /// Gets the fields.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="index">Index for search</param>
        /// <returns>Schema object</returns>
        public static Schema GetFields(this IApiService apiServices, string index)
        {
            // This blocks on the async call, so any failure surfaces wrapped in an
            // AggregateException rather than as the original exception.
            return apiServices.GetFieldsAsync(index).Result;
        }

        /// <summary>
        /// Gets the fields.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="fieldsRequest">The fields request.</param>
        /// <returns>Schema object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static Schema GetFields(this IApiService apiServices, FieldsRequest fieldsRequest)
        {
            // Only Fields requests are accepted here. Any other request type throws.
            if (fieldsRequest.Type == RequestType.Fields)
                return apiServices.GetFieldsAsync(fieldsRequest.Index).Result;
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the fields.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="fieldsRequest">The fields request.</param>
        /// <returns>Schema object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static async System.Threading.Tasks.Task<Schema> GetFieldsAsync(this IApiService apiServices, FieldsRequest fieldsRequest)
        {
            // This is the async form of the same check. A non-Fields request throws before any
            // service call is made.
            if (fieldsRequest.Type == RequestType.Fields)
                return await apiServices.GetFieldsAsync(fieldsRequest.Index);
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        #endregion

        #region Get Members
        /// <summary>
        /// Adds the server filters.
        /// </summary>
        /// <param name="filter">Reference of filter. If null -> going to be created</param>
        /// <param name="serverFilters">The list, which going to be added to filter</param>
        private static void AddServerFilters(ref LogicFilter filter, IEnumerable<ServerFilter> serverFilters)
        {
            // A null list leaves filter untouched, so a null client filter stays null.
            if (serverFilters is not null)
            {
                foreach (var serverFilter in serverFilters)
                {

                    // Null entries are skipped and never cause an empty "and" group to be created.
                    if (serverFilter is null)
                    {
                        continue;
                    }

                    // The group is created only once a non-null server filter exists. The new
                    // group is visible to callers only through the ref parameter.
                    if (filter is null || filter.Type == "or")
                    {
                        // If filter is null -> create it. An "or" group goes inside the new "and"
                        // group, so the server filters narrow its rows instead of adding to them.
                        filter = new LogicFilter("and") { Value = filter is null ? new() : new() { filter } };
                    }

                    // Convert server filter to client filter
                    Filter clientFilter = new()
                    {
                        Field = serverFilter.Field
                    };
                    // A null Include leaves Include unset, while an empty list gives an empty
                    // Include list. These two cases are not the same.
                    if (serverFilter.Include is not null)
                    {
                        clientFilter.Include = new();
                        // For a field type other than string, double or date, Include stays an
                        // empty list and the values are dropped.
                        if (clientFilter.Field.Type == ColumnType.StringType)
                        {
                            foreach (object it in serverFilter.Include)
                            {
                                // A value that is not a string becomes a member with its text;
                                // a null value stays a null member.
                                clientFilter.Include.Add(new()
                                {
                                    Member = new(it?.ToString())
                                });
                            }
                        }
                        else if (clientFilter.Field.Type == ColumnType.DoubleType)
                        {
                            foreach (object it in serverFilter.Include)
                            {
                                // A null value becomes a member built with the parameterless
                                // constructor rather than being skipped.
                                if (it is null)
                                {
                                    clientFilter.Include.Add(new()
                                    {
                                        Member = new()
                                    });
                                    continue;
                                }
                                clientFilter.Include.Add(new()
                                {
                                    Member = new(System.Convert.ToDouble(it))
                                });
                            }
                        }
                        else if (clientFilter.Field.Type == ColumnType.DateType)
                        {
                            foreach (object it in serverFilter.Include)
                            {
                                if (it is null)
                                {
                                    clientFilter.Include.Add(new()
                                    {
                                        Member = new()
                                    });
                                    continue;
                                }
                                // Like the double branch, this converts, so a date given as a
                                // string is read as a date.
                                clientFilter.Include.Add(new()
                                {
                                    Member = new(System.Convert.ToDateTime(it))
                                });
                            }
                        }
                    }
                    // Exclude values follow the same per-type conversion and null handling as
                    // Include.
                    if (serverFilter.Exclude is not null)
                    {
                        clientFilter.Exclude = new();
                        if (clientFilter.Field.Type == ColumnType.StringType)
                        {
                            foreach (object it in serverFilter.Exclude)
                            {
                                clientFilter.Exclude.Add(new()
                                {
                                    Member = new(it?.ToString())
                                });
                            }
                        }
                        else if (clientFilter.Field.Type == ColumnType.DoubleType)
                        {
                            foreach (object it in serverFilter.Exclude)
                            {
                                if (it is null)
                                {
                                    clientFilter.Exclude.Add(new()
                                    {
                                        Member = new()
                                    });
                                    continue;
                                }
                                clientFilter.Exclude.Add(new()
                                {
                                    Member = new(System.Convert.ToDouble(it))
                                });
                            }
                        }
                        else if (clientFilter.Field.Type == ColumnType.DateType)
                        {
                            foreach (object it in serverFilter.Exclude)
                            {
                                if (it is null)
                                {
                                    clientFilter.Exclude.Add(new()
                                    {
                                        Member = new()
                                    });
                                    continue;
                                }
                                clientFilter.Exclude.Add(new()
                                {
                                    Member = new(System.Convert.ToDateTime(it))
                                });
                            }
                        }
                    }
                    // Add server filter to client filter
                    filter.Value.Add(clientFilter);
                }
            }
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="membersRequest">The members request.</param>
        /// <param name="serverFilter">The server filter.</param>
        /// <returns>MembersResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static MembersResponse GetMembers(this IApiService apiServices, MembersRequest membersRequest, ServerFilter serverFilter)
        {
            // The single filter is wrapped in an array. A null serverFilter is skipped later, so
            // it behaves like passing no server filters.
            if (membersRequest.Type == RequestType.Members)
                return apiServices.GetMembers(membersRequest.Index, membersRequest.Field, membersRequest.Page, membersRequest.Filter, new[] { serverFilter });
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="membersRequest">The members request.</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>MembersResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static MembersResponse GetMembers(this IApiService apiServices, MembersRequest membersRequest, IEnumerable<ServerFilter> serverFilters = null)
        {
            // Only Members requests are accepted. Any other request type throws.
            if (membersRequest.Type == RequestType.Members)
                return apiServices.GetMembers(membersRequest.Index, membersRequest.Field, membersRequest.Page, membersRequest.Filter, serverFilters);
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="index">Name of index</param>
        /// <param name="field">The field for click</param>
        /// <param name="page">The page</param>
        /// <param name="filter">Client side filter</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>MembersResponse object</returns>
        public static MembersResponse GetMembers(this IApiService apiServices, string index, Field field, int page, LogicFilter filter, IEnumerable<ServerFilter> serverFilters = null)
        {
            // Add server filters to client filter
            AddServerFilters(ref filter, serverFilters);
            
            // When filter was a non-null "and" group, the server filters were appended to the
            // caller's own object, so the request's Filter now carries them. Reusing that object
            // appends them again on each call. This call blocks on the async result.
            return apiServices.GetMembersAsync(index, field, page, filter).Result;
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="membersRequest">The members request.</param>
        /// <param name="serverFilter">The server filter.</param>
        /// <returns>MembersResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static async System.Threading.Tasks.Task<MembersResponse> GetMembersAsync(this IApiService apiServices, MembersRequest membersRequest, ServerFilter serverFilter)
        {
            // A null serverFilter in the wrapping array is ignored when the filters are merged.
            if (membersRequest.Type == RequestType.Members)
                return await apiServices.GetMembersAsync(membersRequest.Index, membersRequest.Field, membersRequest.Page, membersRequest.Filter, new[] { serverFilter });
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="membersRequest">The members request.</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>MembersResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static async System.Threading.Tasks.Task<MembersResponse> GetMembersAsync(this IApiService apiServices, MembersRequest membersRequest, IEnumerable<ServerFilter> serverFilters = null)
        {
            // Only Members requests are accepted. Any other request type throws.
            if (membersRequest.Type == RequestType.Members)
                return await apiServices.GetMembersAsync(membersRequest.Index, membersRequest.Field, membersRequest.Page, membersRequest.Filter, serverFilters);
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the members.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="index">Name of index</param>
        /// <param name="field">The field for click</param>
        /// <param name="page">The page</param>
        /// <param name="filter">Client side filter</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>MembersResponse object</returns>
        public static async System.Threading.Tasks.Task<MembersResponse> GetMembersAsync(this IApiService apiServices, string index, Field field, int page, LogicFilter filter, IEnumerable<ServerFilter> serverFilters = null)
        {
            // Add server filters to client filter
            AddServerFilters(ref filter, serverFilters);
            // The merge happens before the await, so the caller's filter object is already changed
            // even if the service call fails.
            return await apiServices.GetMembersAsync(index, field, page, filter);
        }
        #endregion

        #region Get Aggregated Data

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="index">Name of index</param>
        /// <param name="query">The query</param>
        /// <param name="page">The page</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>SelectResponse object</returns>
        public static SelectResponse GetAggregatedData(this IApiService apiServices, string index, Query query, int page, IEnumerable<ServerFilter> serverFilters = null)
        {
            // This blocks on the async overload, so the server filters are merged into query
            // exactly as in the async path.
            return apiServices.GetAggregatedDataAsync(index, query, page, serverFilters).Result;
        }

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="index">Name of index</param>
        /// <param name="query">The query</param>
        /// <param name="page">The page</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>SelectResponse object</returns>
        public static async System.Threading.Tasks.Task<SelectResponse> GetAggregatedDataAsync(this IApiService apiServices, string index, 
            Query query, int page, IEnumerable<ServerFilter> serverFilters = null)
        {
            // A property cannot be passed by ref, so Filter is copied to a local and written back
            // afterwards.
            LogicFilter filter = query.Filter;
            AddServerFilters(ref filter, serverFilters);
            // The write-back matters when query.Filter was null or an "or" group and a new "and"
            // group was created.
            // Either way, the caller's query now includes the server filters.
            query.Filter = filter;
            return await apiServices.GetAggregatedDataAsync(index, query, page);
        }

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="selectRequest">The select request.</param>
        /// <param name="serverFilter">The server filter.</param>
        /// <returns>SelectResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static SelectResponse GetAggregatedData(this IApiService apiServices, SelectRequest selectRequest, ServerFilter serverFilter)
        {
            // Only Select requests are accepted. The single filter is wrapped in an array, and a
            // null entry is ignored.
            if (selectRequest.Type == RequestType.Select)
                return apiServices.GetAggregatedDataAsync(selectRequest.Index, selectRequest.Query, 
                    selectRequest.Page, new[] { serverFilter }).Result;
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="selectRequest">The select request.</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>SelectResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static SelectResponse GetAggregatedData(this IApiService apiServices, SelectRequest selectRequest, IEnumerable<ServerFilter> serverFilters = null)
        {
            // This blocks on the async call. The request's Query object is changed by the merge.
            if (selectRequest.Type == RequestType.Select)
                return apiServices.GetAggregatedDataAsync(selectRequest.Index, selectRequest.Query,
                    selectRequest.Page, serverFilters).Result;
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="selectRequest">The select request.</param>
        /// <param name="serverFilter">The server filter.</param>
        /// <returns>SelectResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static async System.Threading.Tasks.Task<SelectResponse> GetAggregatedDataAsync(this IApiService apiServices, SelectRequest selectRequest, ServerFilter serverFilter)
        {
            // Only Select requests are accepted. Any other request type throws.
            if (selectRequest.Type == RequestType.Select)
                return await apiServices.GetAggregatedDataAsync(selectRequest.Index, selectRequest.Query,
                    selectRequest.Page, new[] { serverFilter });
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }

        /// <summary>
        /// Gets the aggregated data.
        /// </summary>
        /// <param name="apiServices">The API services.</param>
        /// <param name="selectRequest">The select request.</param>
        /// <param name="serverFilters">The server filters.</param>
        /// <returns>SelectResponse object</returns>
        /// <exception cref="ObrevikApiException">Incorrect request for this endpoint</exception>
        public static async System.Threading.Tasks.Task<SelectResponse> GetAggregatedDataAsync(this IApiService apiServices, SelectRequest selectRequest, IEnumerable<ServerFilter> serverFilters = null)
        {
            // Only Select requests are accepted. The request's Query.Filter gains the server
            // filters.
            if (selectRequest.Type == RequestType.Select)
                return await apiServices.GetAggregatedDataAsync(selectRequest.Index, selectRequest.Query,
                    selectRequest.Page, serverFilters);
            throw new ObrevikApiException("Incorrect request for this endpoint");
        }
        #endregion
    }
}
