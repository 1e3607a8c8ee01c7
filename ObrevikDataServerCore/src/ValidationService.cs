/*
 * Checks Members and Select requests against a cube schema. While checking, it writes each
 * referenced field's column type from the schema onto the request's Field objects. Each public
 * method first runs ProcessSchema, which stores the schema and rebuilds the name-to-type
 * dictionary that every private check reads. Select requests then have their aggregations checked,
 * unknown fields pruned and the filter tree walked recursively by ValidateFilter, which calls
 * ValidateValue for measure conditions. Failures throw ObrevikApiException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Select;

namespace Obrevik.DataServer.Core
{
    class ValidationService : IValidationService
    {
        /// <summary>
        /// Maps a field's UniqueName to its column type and is built by ProcessSchema. Every
        /// existence check and every type written onto request fields reads from it.
        /// </summary>
        private Dictionary<String, ColumnType> _typeByNames;
        /// <summary>
        /// Schema of the current request. Its Filters and Aggregations lists decide which operators
        /// and functions are accepted.
        /// </summary>
        private Schema _schema;

        public ValidationService()
        {
        }

        /// <summary>
        /// We save schema of the cube in dictionary, for quick access
        /// </summary> 
        private void ProcessSchema(Schema schema)
        {
            _schema = schema;
            _typeByNames = new Dictionary<string, ColumnType>();
            foreach (SchemaField field in _schema.Fields)
            {
                // Add throws ArgumentException if two schema fields share a UniqueName.
                _typeByNames.Add(field.UniqueName, field.Type);
            }
        }

        /// <summary>
        /// Validates request for Members method
        /// </summary>
        /// <param name="schema">Schema of the cube</param>
        /// <param name="field">Field that was requested</param>  
        /// <param name="filters">Filters object</param>
        public void ValidateMembersRequest(Schema schema, Field field, BaseFilter filters)
        {
            // ProcessSchema must run first, because the private checks depend on _typeByNames.
            ProcessSchema(schema);
            // The requested field must exist. For an unknown name, the dictionary indexer in
            // AddFieldType throws KeyNotFoundException rather than ObrevikApiException.
            AddFieldType(field);
            if (filters != null)
            {
                ValidateFilter(filters);
            }
        }

        /// <summary>
        /// Validates request for Select method
        /// </summary>
        /// <param name="schema">Schema of the cube</param>
        /// <param name="query">Query object</param>
        public void ValidateSelectRequest(Schema schema, Query query)
        {
            ProcessSchema(schema);
            // When fields are present, aggregations are checked first and the field list is
            // filtered afterwards. A request with neither fields nor aggregations is rejected.
            if (query.Fields != null)
            {
                if (query.Aggs != null)
                {
                    ValidateAggregation(query.Aggs);
                }

                // Fields missing from the schema are dropped without an error, whereas unknown
                // aggregation or grouping fields throw. Each kept field gets its schema type.
                List<Field> validatedFields = new List<Field>();
                foreach (Field field in query.Fields)
                {
                    if (_typeByNames.ContainsKey(field.UniqueName))
                    {
                        field.Type = _typeByNames[field.UniqueName];
                        validatedFields.Add(field);
                    }
                }
                // Replaces query.Fields, so the caller sees only the known fields afterwards.
                query.Fields = validatedFields;
            }
            else if (query.Aggs != null)
            {
                ValidateAggregation(query.Aggs);
            }
            else
            {
                throw new ObrevikApiException("Invalid request");
            }
            // The filter is checked whichever branch ran above, provided none of them threw.
            if (query.Filter != null)
            {
                ValidateFilter(query.Filter);
            }
        }

        private void AddFieldType(Field field)
        {
            field.Type = _typeByNames[field.UniqueName];
        }

        /// <summary>
        /// Validates filter request
        /// </summary>
        private void ValidateFilter(BaseFilter baseFilter)
        {
            // Null children in nested filters are allowed and simply end that branch.
            if (baseFilter == null)
            {
                return;
            }
            // Type "single" marks a leaf filter on one field. Any other Type is treated as a
            // LogicFilter whose Value holds child filters, each validated recursively.
            if (baseFilter.Type == "single")
            {
                Filter filter = baseFilter as Filter;

                // A filter on a field absent from the schema is skipped without error, and neither
                // its nested filters nor its operators are checked.
                if (_typeByNames.ContainsKey(filter.Field.UniqueName))
                {
                    filter.Field.Type = _typeByNames[filter.Field.UniqueName];
                    // Include and Exclude entries may carry nested filters, which are validated
                    // the same way.
                    if (filter.Include != null)
                    {
                        foreach (var include in filter.Include)
                        {
                            ValidateFilter(include.Filter);
                        }
                    }

                    if (filter.Exclude != null)
                    {
                        foreach (var exclude in filter.Exclude)
                        {
                            ValidateFilter(exclude.Filter);
                        }
                    }

                    if (filter.Query != null)
                    {
                        // Each query entry's Key is an operator name, checked against the operator
                        // lists in _schema.Filters. The switch has no default, so column types
                        // other than date, number and string skip these checks.
                        foreach (var query in filter.Query)
                        {
                            switch (filter.Field.Type)
                            {
                                case ColumnType.DateType:
                                    // When the filter has a Value (a measure condition), the key
                                    // must be in the ValueQuery list. Otherwise, a key outside
                                    // Query must be in ValueQuery, and its value is not checked. A
                                    // key in Query must carry a value of the right shape. Example:
                                    // a date field with between and no Value needs
                                    // ListNumberValue, so date ranges arrive as numbers.
                                    if (filter.Value != null)
                                    {
                                        if (!_schema.Filters.Date.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid value filter for type date");
                                        }
                                    }
                                    else if (!_schema.Filters.Date.Query.Contains(query.Key))
                                    {
                                        if (!_schema.Filters.Date.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid filter for type date");
                                        }
                                    }
                                    else if (query.Key == "between" || query.Key == "not_between")
                                    {
                                        if (query.Value.ListNumberValue == null)
                                        {
                                            throw new ObrevikApiException("Value of " + query.Key + " filter must be array of numbers");
                                        }
                                    } 
                                    else if (query.Value.NumberValue == null)
                                    {
                                        throw new ObrevikApiException("Invalid value of " + query.Key + " filter for date field");
                                    }
                                    break; 
                                // Number fields follow the same pattern: between and not_between
                                // need ListNumberValue, and other Query keys need NumberValue.
                                case ColumnType.DoubleType:
                                    if (filter.Value != null)
                                    {
                                        if (!_schema.Filters.Date.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid value filter for type number");
                                        }
                                    }
                                    else if (!_schema.Filters.Number.Query.Contains(query.Key))
                                    {
                                        if (!_schema.Filters.Number.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid filter for type number");
                                        }
                                    }
                                    else if (query.Key == "between" || query.Key == "not_between")
                                    {
                                        if (query.Value.ListNumberValue == null)
                                        {
                                            throw new ObrevikApiException("Value of " + query.Key + " filter must be array of numbers");
                                        }
                                    }
                                    else if (query.Value.NumberValue == null)
                                    {
                                        throw new ObrevikApiException("Invalid value of " + query.Key + " filter for number field");
                                    }
                                    break;
                                // For strings, between and not_between need ListStringValue, and
                                // other Query keys need StringValue.
                                case ColumnType.StringType:
                                    if (filter.Value != null)
                                    {
                                        if (!_schema.Filters.Date.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid value filter for type string");
                                        }
                                    }
                                    else if (!_schema.Filters.String.Query.Contains(query.Key))
                                    {
                                        if (!_schema.Filters.String.ValueQuery.Contains(query.Key))
                                        {
                                            throw new ObrevikApiException("Invalid filter for type string");
                                        }
                                    }
                                    else if (query.Key == "between" || query.Key == "not_between")
                                    {
                                        if (query.Value.ListStringValue == null)
                                        {
                                            throw new ObrevikApiException("Value of " + query.Key + " filter must be array of strings");
                                        }
                                    }
                                    else if (query.Value.StringValue == null)
                                    {
                                        throw new ObrevikApiException("Invalid value of " + query.Key + " filter for string field");
                                    }
                                    break;
                                    
                            }
                        }
                    }

                    // The measure named in Value must exist and must use an aggregation allowed
                    // for its type.
                    if (filter.Value != null)
                    {
                        ValidateValue(filter.Value);
                    }
                }
            }
            else
            {
                LogicFilter logicfilter = baseFilter as LogicFilter;
                foreach (BaseFilter filter in logicfilter.Value)
                {
                    ValidateFilter(filter);
                }
            }
        }
        
        /// <summary>
        /// Validate aggregation
        /// </summary>
        private void ValidateAggregation(Aggregation aggs)
        {
            // By is optional, but when given it must have Rows or Cols. Every field listed there
            // must exist and gets its schema type.
            if (aggs.By != null) 
            {
                bool isContain = false;
                
                if (aggs.By.Rows != null)
                {
                    isContain = true;
                    foreach (Field field in aggs.By.Rows)
                    {
                        if (_typeByNames.ContainsKey(field.UniqueName))
                        {
                            field.Type = _typeByNames[field.UniqueName];
                        }
                        else
                        {
                            throw new ObrevikApiException("Field " + field.UniqueName + " does not exist");
                        }
                    }
                }
                
                if (aggs.By.Cols != null)
                {
                    isContain = true;
                    foreach (Field field in aggs.By.Cols)
                    {
                        if (_typeByNames.ContainsKey(field.UniqueName))
                        {
                            field.Type = _typeByNames[field.UniqueName];
                        }
                        else
                        {
                            throw new ObrevikApiException("Field " + field.UniqueName + " does not exist");
                        }
                    }
                }

                // Example: a By with Rows and Cols both null throws. A By with an empty Rows list
                // passes, because only null is tested.
                if (!isContain)
                {
                    throw new ObrevikApiException("Invalid request. query.aggs.by is empty object");
                }
            }

            // Values is required even when By is absent.
            if (aggs.Values == null)
            {
                throw new ObrevikApiException("Invalid request. query.aggs.values is null");
            }
            
            foreach (FieldFuncValue value in aggs.Values)
            {
                // Existence is checked here first, so an unknown measure gets the message naming
                // the field rather than the generic one from ValidateValue.
                if (_typeByNames.ContainsKey(value.Field.UniqueName))
                {
                    ValidateValue(value);
                }
                else
                {
                    throw new ObrevikApiException("Field " + value.Field.UniqueName + " does not exist");
                }               
            }
        }

        /// <summary>
        /// Validate filter Value
        /// </summary>
        private void ValidateValue(FieldFuncValue value)
        {
            // Sets the field's type, then checks Func against the aggregation list for that type
            // when the schema defines one, otherwise against the Any list. Matching ignores case
            // using the current culture. Example: Func SUM on a number field passes when Number is
            // null and Any contains sum. Types other than string, number and date get no function
            // check.
            if (_typeByNames.ContainsKey(value.Field.UniqueName))
            {
                value.Field.Type = _typeByNames[value.Field.UniqueName];
                if (value.Field.Type ==
                    ColumnType.StringType)
                {
                    if (_schema.Aggregations.String != null)
                    {
                        if (!_schema.Aggregations.String.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                        {
                            throw new ObrevikApiException(
                                "Invalid aggregation for type string");
                        }
                    }
                    else if (!_schema.Aggregations.Any.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                    {
                        throw new ObrevikApiException(
                            "Invalid aggregation for type string"); 
                    }
                }
                else if (_typeByNames[value.Field.UniqueName] ==
                         ColumnType.DoubleType)
                {
                    if (_schema.Aggregations.Number != null)
                    {
                        if (!_schema.Aggregations.Number.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                        {
                            throw new ObrevikApiException(
                                "Invalid aggregation for type number");
                        }
                    }
                    else if (!_schema.Aggregations.Any.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                    {
                        throw new ObrevikApiException(
                            "Invalid aggregation for type number");
                    }
                }
                else if (_typeByNames[value.Field.UniqueName] ==
                         ColumnType.DateType)
                {
                    if (_schema.Aggregations.Date != null)
                    {
                        if (!_schema.Aggregations.Date.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                        {
                            throw new ObrevikApiException(
                                "Invalid aggregation for type date");
                        }
                    }
                    else if (!_schema.Aggregations.Any.Contains(value.Func, StringComparer.CurrentCultureIgnoreCase))
                    {
                        throw new ObrevikApiException(
                            "Invalid aggregation for type date");
                    }
                }
            }
            else
            {
                // Reached only from filter values, because ValidateAggregation checks existence
                // before calling this method.
                throw new ObrevikApiException("Unknown measure in filter");
            } 
        }
    }
}
