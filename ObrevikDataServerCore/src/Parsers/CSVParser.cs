/*
 * Reads a delimited text file and yields its data rows as typed object[,] blocks, each of up to
 * 65535 rows with one column per header field. Parse takes the delimiter, number separators and
 * column mapping from the CsvIndexOptions. It reads the header plus the first ten lines and hands
 * them to ParseHeader, which fixes each column's type in ColumnInfoByIndex, either from the
 * mapping or from DetectType. Parse then gathers lines into chunks. For each chunk it allocates
 * _dataBlock, and ParseBlock fills it in parallel through ParseLine, which converts every field to
 * its column's type. ColumnInfoByIndex must be complete before any block is parsed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models;
using System.Linq;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core.Parsers
{
    /// <summary>
    /// Per-parse state (options, column types, line count and the current block) lives in fields
    /// and is reset when Parse starts enumerating.
    /// </summary>
    public class CSVParser : IParser
    {
        /// <summary>
        /// Holds the delimiter and enclosure character used by both line scanners. Each Parse
        /// replaces it with fresh defaults, then overrides the delimiter if the options give one.
        /// </summary>
        private CSVSerializerOptions _serializerOptions;
        /// <summary>
        /// Used for every double parse in both DetectType and ParseLine, so the detected type and
        /// the stored values follow the same separators.
        /// </summary>
        private NumberFormatInfo _numberFormatInfo;
        /// <summary>
        /// Maps a column name to its mapping entry, and a column listed here skips type detection.
        /// It starts empty, so a null Mapping in the options leaves every column detected.
        /// </summary>
        private Dictionary<string, MappingObject> _mapping = new Dictionary<string, MappingObject>();
        private string _fullFilePath;
        /// <summary>
        /// 65535 is ushort.MaxValue. It is the row count of every full block and the divisor that
        /// marks chunk boundaries.
        /// </summary>
        private const ushort CHUNK_SIZE = 65535;
        
        /// <summary>
        /// Target array for the block being parsed. ParseLine writes into it from several threads,
        /// each on its own row. Parse allocates a new array before every ParseBlock, so blocks
        /// already yielded are not overwritten.
        /// </summary>
        private object[,] _dataBlock;
        /// <summary>
        /// Line-column, type of column
        /// </summary>
        public Dictionary<int, ColumnInfo> ColumnInfoByIndex { get; set; }
        
        /// <summary>
        /// Parse casts this to CsvIndexOptions and reads the path, separators and mapping from it.
        /// </summary>
        public IndexOptions IndexOptions { get; set; }
        public string Type { get; set; }
        
        /// <summary>
        /// Counts the data lines taken so far across all chunks. Its remainder by CHUNK_SIZE marks
        /// chunk boundaries and sizes the last block.
        /// </summary>
        private  int index;
        
        public CSVParser()
        {
            Type = "csv";
        }
        
        
        /// <summary>
        /// Parse csv file and create array with data 
        /// </summary>
        public virtual IEnumerable<object[,]> Parse ()
        {
            // An iterator body runs only when enumeration starts, so column info is rebuilt per
            // enumeration rather than when Parse is called.
            ColumnInfoByIndex = new Dictionary<int, ColumnInfo>();
            CsvIndexOptions csvIndexOptions = this.IndexOptions as CsvIndexOptions;
            // A relative path resolves against the process's current directory.
            _fullFilePath = Path.GetFullPath(csvIndexOptions?.Path);
            char? delimiter = csvIndexOptions?.Delimiter;
            char? decimalSeparator = csvIndexOptions?.DecimalSeparator;
            char? thousandsSeparator = csvIndexOptions?.ThousandsSeparator;
            _serializerOptions = new CSVSerializerOptions();
            // A new CultureInfo with user overrides off gives the fixed en-US defaults ('.'
            // decimal, ',' group). It is also a writable NumberFormatInfo, so the changes below
            // stay local to this parser.
            _numberFormatInfo = new CultureInfo("en-US", false).NumberFormat;
            if (delimiter != null)
            {
                _serializerOptions.Delimiter = (char) delimiter;
            }

            if (decimalSeparator != null)
            {
                // Currency separators are set too, because NumberStyles.Any lets TryParse accept
                // currency-formatted input, which reads these properties.
                _numberFormatInfo.CurrencyDecimalSeparator = decimalSeparator.Value.ToString();
                _numberFormatInfo.NumberDecimalSeparator = decimalSeparator.Value.ToString();
            }

            if (thousandsSeparator != null)
            {
                _numberFormatInfo.CurrencyGroupSeparator = thousandsSeparator.Value.ToString();
                _numberFormatInfo.NumberGroupSeparator = thousandsSeparator.Value.ToString();
            }

            // The unconditional access here throws if csvIndexOptions is not a CsvIndexOptions.
            if (csvIndexOptions.Mapping != null)
            {
                _mapping = csvIndexOptions.Mapping;
            }

            using StreamReader fileReader = File.OpenText(_fullFilePath);
            string line="";    
            index = 0;
            // On an empty file this is null, and the Split in ParseHeader throws.
            string header = fileReader.ReadLine();    // Пропускаем первую строку так как это столбцы
            List<string> blockLines = new List<string>(CHUNK_SIZE);
            // Up to ten lines are sampled for type detection. They are added untrimmed, blank ones
            // included, and they count toward index and stay in the first chunk, so they are
            // parsed as data as well.
            for (int i = 0; i < 10; i++)  
            {
                line = fileReader.ReadLine();    
                if(line != null)
                {
                    blockLines.Add(line);
                    index++;
                }
            }
            // Column types must be fixed before any block is parsed, because ParseLine reads
            // ColumnInfoByIndex for every field.
            ParseHeader(header, blockLines);
            while ((line = fileReader.ReadLine()) != null)
            {
                // Lines after the sample are trimmed, and blank ones are skipped without counting
                // toward index.
                line = line.Trim();
                if (line.Length > 0)
                {
                    blockLines.Add(line);
                    index++;
                    // Flushes each time index reaches a multiple of CHUNK_SIZE. The sample lines
                    // share the first list and the count, so the list then holds exactly
                    // CHUNK_SIZE lines, matching the array's row count.
                    if (index%CHUNK_SIZE == 0)
                    {
                        _dataBlock = new object[CHUNK_SIZE, ColumnInfoByIndex.Keys.Count];
                        ParseBlock(blockLines);
                        blockLines = new List<string>();
                        // Enumeration pauses here with the file still open. The reader is disposed
                        // once the caller finishes or disposes the enumerator.
                        yield return _dataBlock;
                    }
                }
            }
            // The remainder equals the number of lines still in blockLines. Example: 70000 counted
            // lines give one full block of 65535 rows, then this block of 4465. Exactly 65535
            // lines give a final block with zero rows, which is still yielded.
            _dataBlock = new object[index % CHUNK_SIZE, ColumnInfoByIndex.Keys.Count];
            ParseBlock(blockLines);
            blockLines = new List<string>();
            yield return _dataBlock;
        }

        /// <summary>
        /// Column names are split on the delimiter alone, with no enclosure handling. Each column's
        /// type comes from the mapping when its name is a key there, otherwise from DetectType on
        /// that column's sample values. The keys in ColumnInfoByIndex are the header positions 0 to
        /// n-1.
        /// </summary>
        private void ParseHeader(string header, List<string> firstLines)
        {
            string[] columnNames = header.Split(_serializerOptions.Delimiter);
            string[][] lines = new string[firstLines.Count][];
            int i = 0;
            // Each sample row is padded with empty strings to the header width, so lines[j][i]
            // exists for every column. Fields beyond the header width are never read.
            firstLines.ForEach(line =>
            {
                lines[i] = ParseLineAsString(line, columnNames.Count());
                i++;
            });
            i = 0;
            foreach (string column in columnNames)
            {
                List<string> values = new List<string>(firstLines.Count);
                for (int j = 0; j < firstLines.Count; j++)
                {
                    values.Add(lines[j][i]);
                }

                if (_mapping.ContainsKey(column))
                {
                    // Mapped types come from DataTypeHelper.SelectType, and the sample values are
                    // not checked against them.
                    ColumnInfoByIndex.Add(i, new ColumnInfo(column, DataTypeHelper.SelectType(_mapping[column].Type)));
                }
                else
                {
                    ColumnInfoByIndex.Add(i, new ColumnInfo(column, DetectType(values)));
                }
                i++;
            }
        }

        /// <summary>
        /// Detect type of column
        /// </summary>
        private Type DetectType(List<string> column)
        {
            // Each sample value is counted once, tested in order: number, then date, then
            // non-empty text, else empty. A value that is both numeric and date-like therefore
            // counts as a number. DateTime.TryParse uses the current culture.
            int dateCounter = 0;
            int numberCounter = 0;
            int stringCounter = 0;
            int isNullCounter = 0;
            foreach (string value in column)
            {
                double number;
                if (double.TryParse(value, NumberStyles.Any, _numberFormatInfo, out number))
                {
                    numberCounter++;
                }
                else
                {
                    DateTime date;
                    if (DateTime.TryParse(value, out date))
                    {
                        dateCounter++;
                    }
                    else if (value != "")
                    {
                        stringCounter++;
                    }
                    else
                    {
                        isNullCounter++;
                    }
                }
            }

            // Example: 3 dates, 1 text and 2 numbers give DateTime (3 > 1 and 3 >= 2). 1 date and
            // 1 text fall through to String, as does any text at all. Only numbers mixed with
            // empties give Double, and all-empty or no samples give String.
            if (dateCounter > stringCounter && dateCounter >= numberCounter)
            {
                return typeof(System.DateTime);
            } 
            if (stringCounter > 0)
            {
                return typeof(System.String);
            }
            if (numberCounter > 0)
            {
                return typeof(System.Double);
            }
            return typeof(System.String);
        }
        
        /// <summary>
        /// Parse block with csv rows in parallel
        /// </summary>
        private void ParseBlock (List<string> lines)
        {
            // Each iteration writes only row i of _dataBlock and only reads the shared options and
            // column info, so writes never overlap. rowIndex is the position within the block, not
            // within the file.
            Parallel.For(0, lines.Count, (int i) => {
                ParseLine(i, lines[i]);
            });
        }

        /// <summary>
        /// Return line as array with strings for header parsing
        /// </summary>
        private string[] ParseLineAsString(string line, int headerColumnCount)
        {
            // An enclosure character toggles quoting and is dropped, so delimiters inside quotes
            // stay in the field. With the defaults, "a,b",c gives a,b and c. A doubled quote
            // toggles twice and adds nothing.
            List<String> fields = new List<string>();
            char c;
            bool isFieldEnclosed = false;
            string currField = "";
            int lineLength = line.Length;
            for (int j = 0; j < lineLength; j++)
            {
                c = line[j];
                if (c == _serializerOptions.FieldEnclosureToken)
                {
                    isFieldEnclosed = !isFieldEnclosed;
                }
                else if (c == _serializerOptions.Delimiter && !isFieldEnclosed)
                {
                    fields.Add(currField);
                    currField = "";
                }
                else
                {
                    currField += c.ToString();
                }
            }

            fields.Add(currField);
            // Pads short rows to the header width, while rows with more fields keep all of them.
            while (fields.Count < headerColumnCount)
            {
                fields.Add("");
            }
            return fields.ToArray();
        }
        
        
        /// <summary>
        /// Parse single line
        /// </summary>
        private void ParseLine(int rowIndex, string line)
        {
            // Scans the line the same way as ParseLineAsString, but converts each field to its
            // column's type as soon as it closes and writes it at [rowIndex, fieldIndex]. Numbers
            // or dates that fail to parse, and empty strings, become null.
            bool isFieldEnclosed = false;
            char c;
            string currField = "";
            int lineLength = line.Length;
            int fieldIndex = 0;
            for (int j = 0; j < lineLength; j++)
            {
                c = line[j];
                if (c == _serializerOptions.FieldEnclosureToken)
                {
                    isFieldEnclosed = !isFieldEnclosed;
                } 
                else if (c == _serializerOptions.Delimiter && !isFieldEnclosed)
                {
                    // Fields beyond the header's columns have no slot, so the rest of the row is
                    // left out and the last column is stored after the loop.
                    if (fieldIndex == ColumnInfoByIndex.Count - 1)
                    {
                        break;
                    }
                    if (ColumnInfoByIndex[fieldIndex].Type == typeof(Double))
                    {
                        double parsed;
                        if (double.TryParse(currField, NumberStyles.Any, _numberFormatInfo, out parsed))
                        {
                            _dataBlock[rowIndex, fieldIndex] = parsed;
                        }
                        else
                        {
                            _dataBlock[rowIndex, fieldIndex] = null;
                        }
                    }
                    else if (ColumnInfoByIndex[fieldIndex].Type == typeof(DateTime))
                    {
                        DateTime parsed;
                        if (DateTime.TryParse(currField, out parsed))
                        {
                            _dataBlock[rowIndex, fieldIndex] = parsed;
                        }
                        else
                        {
                            _dataBlock[rowIndex, fieldIndex] = null;
                        }
                    }
                    else if (currField != "")
                    {
                        _dataBlock[rowIndex, fieldIndex] = currField;
                    }
                    else
                    {
                        _dataBlock[rowIndex, fieldIndex] = null;
                    }

                    fieldIndex++;
                    currField = "";
                }
                else
                {
                    currField += c.ToString();
                }
            }
            // Whatever field is still being collected when the loop ends is converted here in the
            // same way: the last one on the line, or the last column after the break.
            if (ColumnInfoByIndex[fieldIndex].Type == typeof(Double))
            {
                double parsed;
                if (double.TryParse(currField, NumberStyles.Any, _numberFormatInfo, out parsed))
                {
                    _dataBlock[rowIndex, fieldIndex] = parsed;
                }
                else
                {
                    _dataBlock[rowIndex, fieldIndex] = null;
                }
            }
            else if (ColumnInfoByIndex[fieldIndex].Type == typeof(DateTime))
            {
                DateTime parsed;
                if (DateTime.TryParse(currField, out parsed))
                {
                    _dataBlock[rowIndex, fieldIndex] = parsed;
                }
                else
                {
                    _dataBlock[rowIndex, fieldIndex] = null;
                }
            }
            else if (currField != "")
            {
                _dataBlock[rowIndex, fieldIndex] = currField;
            }
            else
            {
                _dataBlock[rowIndex, fieldIndex] = null;
            }
            if (fieldIndex + 1 < _dataBlock.GetLength(1))
            {
                for (int i = fieldIndex + 1; i < _dataBlock.GetLength(1); i++)
                {
                    if (ColumnInfoByIndex[i].Type == typeof(double) ||
                        ColumnInfoByIndex[i].Type == typeof(DateTime))
                    {
                        _dataBlock[rowIndex, i] = null;
                    }
                    else
                    {
                        _dataBlock[rowIndex, i] = null;
                    }
                }
            }
        }
    }
}
