/*
 * Reads a JSON file holding one top-level array of flat objects and yields its rows as rectangular
 * blocks of up to 65535 rows. Large files are read in slices just under 512 MiB. Each slice is cut
 * after its last complete '}' and closed with ']', and the rest is carried into the next slice
 * behind a new '['. For each slice, ParseAndDetectType assigns column indexes and types, with
 * configured mappings taking precedence. Each object is then converted by column type into a
 * staging dictionary, and each full chunk is copied in parallel into a new block.
 */
using Obrevik.DataServer.Core.Options;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.IO;

namespace Obrevik.DataServer.Core.Parsers
{
    public class JSONParser : IParser
    {
        public Dictionary<int, ColumnInfo> ColumnInfoByIndex { get; set; }
        public IndexOptions IndexOptions { get; set; }
        public string Type { get; set; }

        private const int CHUNK_SIZE = 65535;

        /// <summary>
        /// Carry-over area: bytes after a slice's last complete object are stored here in reverse
        /// order and replayed at the start of the next slice. It is allocated at full slice size
        /// when the parser is created.
        /// </summary>
        private byte[] _buffer = new byte[STREAM_BUFFER_SIZE];
        private int totalColumnCount;
        /// <summary>
        /// Slice size, one byte under 512 MiB; a file shorter than this is read in one pass.
        /// </summary>
        private const int STREAM_BUFFER_SIZE = 512 * 1024 * 1024 - 1;

        /// <summary>
        /// Position in the current slice where file data starts, after '[' and the carried bytes;
        /// it stays 0 on the first slice.
        /// </summary>
        private int _offset = 0;
        /// <summary>
        /// Number of carried bytes waiting in _buffer.
        /// </summary>
        private int _inBuffer = 0;

        /// <summary>
        /// Column name to fixed type; replaced by the index options' Mapping whenever that is not
        /// null.
        /// </summary>
        private Dictionary<string, MappingObject> _mapping = new Dictionary<string, MappingObject>();

        private object[,] _dataBlock;

        /// <summary>
        /// Staging rows for the current block, reused across blocks. Only the rectangular
        /// _dataBlock, which is new for each block, keeps its content after a yield.
        /// </summary>
        private Dictionary<string, object>[] _readingChunk = new Dictionary<string, object>[CHUNK_SIZE];

        /// <summary>
        /// Column name to column index, built by detection and read by conversion and ParseObject.
        /// Mapped columns that never appear in the data are not in it.
        /// </summary>
        private Dictionary<string, int> indexByName;

        private string _fullFilePath;

        /// <summary>
        /// Objects staged in the current block, from 0 up to CHUNK_SIZE. It also decides whether
        /// type detection runs on a slice.
        /// </summary>
        private int _objectCount;

        public JSONParser()
        {
            this.Type = "json";
        }

        public virtual IEnumerable<object[,]> Parse()
        {
            // Counters and column maps are reset on every call, so one instance can be enumerated
            // again.
            this.ColumnInfoByIndex = new Dictionary<int, ColumnInfo>();
            this.totalColumnCount = 0;
            this._offset = 0;
            this._inBuffer = 0;
            this._objectCount = 0;
            // IndexOptions must be a JsonIndexOptions; otherwise the cast gives null and the next
            // lines throw.
            JsonIndexOptions jsonIndexOptions = this.IndexOptions as JsonIndexOptions;
            this._fullFilePath = Path.GetFullPath(jsonIndexOptions?.Path);
            if (jsonIndexOptions.Mapping != null)
            {
                this._mapping = jsonIndexOptions.Mapping;
            }
            this.indexByName = new Dictionary<string, int>();
            // The file stays open across every yield until enumeration finishes or the enumerator
            // is disposed.
            using (var jsonData = new FileStream(this._fullFilePath, FileMode.Open, FileAccess.Read))
            {
                bool hasMorePasses = true;
                bool isFirstParsing = true;
                while (hasMorePasses)
                {
                    int numberOfBytes = 0;
                    // The slice size depends on the whole file length, not on what is left to
                    // read.
                    if (jsonData.Length < STREAM_BUFFER_SIZE)
                    {
                        numberOfBytes = (int)jsonData.Length;
                    }
                    else
                    {
                        numberOfBytes = STREAM_BUFFER_SIZE;
                    }

                    byte[] buffer = new byte[numberOfBytes];

                    // From the second slice on, the buffer starts with '[' followed by the carried
                    // bytes, copied back to front to undo their reversed storage. For example,
                    // three bytes saved as c, b, a land as a, b, c at positions 1 to 3, and
                    // _offset becomes 4.
                    if (!isFirstParsing)
                    {
                        this._offset = 1;
                        buffer[0] = 0x5B;
                        while (this._inBuffer != 0)
                        {
                            this._inBuffer--;
                            buffer[this._offset] = this._buffer[this._inBuffer];
                            this._offset++;
                        }
                    }
                    // A read that returns no bytes ends all passes.
                    int bytesFromFile = jsonData.Read(buffer, this._offset, numberOfBytes - this._offset);
                    if (bytesFromFile == 0)
                    {
                        break;
                    }

                    // A UTF-8 byte order mark at the very start is zeroed so that the zero-byte
                    // filter below drops it; only the first slice can hold one.
                    if (isFirstParsing && buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                    {
                        buffer[0] = 0x00;
                        buffer[1] = 0x00;
                        buffer[2] = 0x00;
                    }

                    isFirstParsing = false;
                    // A read shorter than the room left means the end of the file was reached. For
                    // example, a 100-byte file reads 100 bytes, fewer than STREAM_BUFFER_SIZE, so
                    // there is one pass.
                    if (bytesFromFile < STREAM_BUFFER_SIZE - this._offset)
                    {
                        hasMorePasses = false;
                    }

                    // The tail is scanned backwards to the last '}'. Bytes after it are saved in
                    // _buffer for the next pass, and ']' is written just after it to close the
                    // array. This relies on no top-level object ending with a nested object. A '}'
                    // in the last byte of a slice that is not the final one leaves no room for ']',
                    // so its object is carried over too.
                    for (int i = bytesFromFile + this._offset - 1; i > 0; i--)
                    {
                        if (buffer[i] != 0x7D || (hasMorePasses && i + 1 == buffer.Length))
                        {
                            this._buffer[this._inBuffer] = buffer[i];
                            buffer[i] = 0x00;
                            this._inBuffer++;
                        }
                        else
                        {
                            // On the last slice this replaces the file's own closing ']', which
                            // the scan moved to _buffer together with any trailing whitespace.
                            buffer[i + 1] = 0x5D;
                            break;
                        }
                    }
                    // The carried part begins with the comma and spacing that followed the
                    // previous slice's last full object. Everything before its first '{' becomes
                    // spaces so the array stays valid JSON.
                    if (_offset > 0)
                    {
                        for (int i = 1; i < STREAM_BUFFER_SIZE; i++)
                        {
                            if (buffer[i] == 0x7B)
                            {
                                break;
                            }
                            buffer[i] = 0x20;
                        }
                    }

                    // Drops every zero byte: the blanked byte order mark, the bytes moved to
                    // _buffer and any unfilled tail. It builds a second copy of the slice.
                    buffer = buffer.Where(elem => elem != 0x00).ToArray();
                    ReadOnlySequence<byte> readOnlySequence = new ReadOnlySequence<byte>(buffer);

                    // Default options reject comments and trailing commas, and the slice must
                    // parse as one array, or EnumerateArray throws.
                    JsonDocumentOptions documentOptions = new JsonDocumentOptions();

                    using JsonDocument document = JsonDocument.Parse(readOnlySequence, documentOptions);
                    JsonElement data = document.RootElement;

                    var enumerator = data.EnumerateArray();

                    // Detection runs before any object of this slice is converted, so new columns
                    // are in indexByName and ColumnInfoByIndex before the lookups below.
                    ParseAndDetectType(enumerator);
                    // A fresh enumeration: the enumerator passed to detection is a struct copy, so
                    // its progress does not affect this one.
                    foreach (var item in data.EnumerateArray())
                    {
                        var objectEnumerator = item.EnumerateObject();
                        // Each object gets a new dictionary, and properties it lacks end up null
                        // in the block.
                        _readingChunk[_objectCount] = new Dictionary<string, object>();
                        while (objectEnumerator.MoveNext())
                        {
                            var property = objectEnumerator.Current;
                            // Every property name must already have an index from detection, or
                            // indexByName throws KeyNotFoundException. A name repeated within one
                            // object makes Add throw ArgumentException.
                            if (ColumnInfoByIndex[indexByName[property.Name]].Type == typeof(double))
                            {
                                // In a number column, any non-number, strings included, becomes
                                // null.
                                if (property.Value.ValueKind == JsonValueKind.Number)
                                {
                                    this._readingChunk[this._objectCount].Add(property.Name, property.Value.GetDouble());
                                }
                                else
                                {
                                    this._readingChunk[this._objectCount].Add(property.Name, null);
                                }
                            }
                            else if (ColumnInfoByIndex[indexByName[property.Name]].Type == typeof(DateTime))
                            {
                                if (property.Value.ValueKind == JsonValueKind.String)
                                {
                                    // The same TryGetDateTime check that counted dates during
                                    // detection; strings it rejects become null.
                                    if (property.Value.TryGetDateTime(out DateTime date))
                                    {
                                        this._readingChunk[this._objectCount].Add(property.Name, date);
                                    }
                                    else
                                    {
                                        this._readingChunk[this._objectCount].Add(property.Name, null);
                                    }
                                }
                                else
                                {
                                    this._readingChunk[this._objectCount].Add(property.Name, null);
                                }
                            }
                            else
                            {
                                if (property.Value.ValueKind == JsonValueKind.Number)
                                {
                                    // In string columns, numbers stay numbers. Booleans, objects
                                    // and arrays are kept as their text.
                                    this._readingChunk[this._objectCount].Add(property.Name, property.Value.GetDouble());
                                }
                                else
                                {
                                    this._readingChunk[this._objectCount].Add(property.Name, property.Value.ToString());
                                }
                            }
                        }
                        this._objectCount++;

                        // The count returns to 0 after each full chunk, so this fires every
                        // CHUNK_SIZE objects across slices. For example, 70000 objects give one
                        // block of 65535 rows and a last one of 4465.
                        if (this._objectCount % CHUNK_SIZE == 0)
                        {
                            // The width is the column count at this moment, so columns found on
                            // later slices only widen later blocks.
                            this._dataBlock = new object[CHUNK_SIZE, this.totalColumnCount];
                            this.ParseBlock(CHUNK_SIZE, this._readingChunk);
                            this._objectCount = 0;
                            // Execution pauses here, with the file and the JsonDocument still
                            // open, until the next block is requested.
                            yield return this._dataBlock;
                        }
                    }
                }
            }
            
            // The objects left after the last full chunk; this block is empty when the object
            // count is an exact multiple of CHUNK_SIZE.
            this._dataBlock = new object[this._objectCount, this.totalColumnCount];
            this.ParseBlock(this._objectCount, this._readingChunk);
            yield return this._dataBlock;
        }

        /// <summary>
        /// Tallies, for one newly found column, how many sampled values looked like numbers, dates
        /// or non-empty plain strings, plus the index it was given.
        /// </summary>
        private class DetectObjectHelper
        {
            public int StringCount { get; set; }
            public int NumberCount { get; set; }
            public int DateCount { get; set; }
            public string Name { get; set; }
            public int ColumnIndex { get; set; }
        }

        /// <summary>
        /// Gives an index and a type to each property name not seen before, then appends mapped
        /// names that are still missing.
        /// </summary>
        private void ParseAndDetectType(JsonElement.ArrayEnumerator arrayEnumerator)
        {
            // Only names first seen in this call are tallied here.
            var detectedColumns = new Dictionary<string, DetectObjectHelper>();

            // At most 10 objects are sampled while _objectCount is under 10. After the first pass,
            // when _objectCount is already 10 or more, no new columns are discovered. Columns found
            // on an earlier pass keep their index and type.
            while (arrayEnumerator.MoveNext() && (this._objectCount < 10))
            {
                // Nothing in this loop changes _objectCount, so once the condition holds at the
                // start, every object in the slice is sampled. On the first slice _objectCount is
                // 0.
                var item = arrayEnumerator.Current;

                var objectEnumerator = item.EnumerateObject();
                while (objectEnumerator.MoveNext())
                {
                    var property = objectEnumerator.Current;

                    if (!detectedColumns.ContainsKey(property.Name) && this.indexByName.ContainsKey(property.Name))
                    {
                        continue;
                    }

                    // A new name takes the next index, so indexes follow first appearance: in
                    // [{"b":1,"a":2}], b gets 0 and a gets 1.
                    if (!detectedColumns.ContainsKey(property.Name))
                    {
                        DetectObjectHelper detectObjectHelper = new DetectObjectHelper
                        {
                            Name = property.Name,
                            ColumnIndex = this.totalColumnCount
                        };

                        detectedColumns.Add(property.Name, detectObjectHelper);

                        this.indexByName.Add(property.Name, this.totalColumnCount);
                        this.totalColumnCount++;
                    }

                    // Each value adds to at most one tally. Empty strings, booleans, null, objects
                    // and arrays add nothing.
                    if (property.Value.ValueKind == JsonValueKind.Number)
                    {
                        detectedColumns[property.Name].NumberCount++;
                    }
                    else if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        if (property.Value.TryGetDateTime(out DateTime date))
                        {
                            detectedColumns[property.Name].DateCount++;
                        }
                        else if (property.Value.GetString() != "")
                        {
                            detectedColumns[property.Name].StringCount++;
                        }
                    }
                }

            }

            foreach (var detectedColumn in detectedColumns.Values)
            {
                // A mapping entry sets the type outright, whatever the tallies say.
                if (this._mapping.ContainsKey(detectedColumn.Name))
                {
                    this.ColumnInfoByIndex.Add(detectedColumn.ColumnIndex, new ColumnInfo(detectedColumn.Name, DataTypeHelper.SelectType(this._mapping[detectedColumn.Name].Type)));
                }
                else
                {
                    // Dates win only with no numbers at all and more date hits than plain-string
                    // hits. For example, 3 dates and 1 string give DateTime, but 3 dates and 1
                    // number give double, because 1 number beats 0 strings.
                    if (detectedColumn.DateCount > detectedColumn.StringCount && detectedColumn.NumberCount == 0)
                    {
                        this.ColumnInfoByIndex.Add(detectedColumn.ColumnIndex, new ColumnInfo(detectedColumn.Name, typeof(DateTime)));
                    }
                    else if (detectedColumn.NumberCount > detectedColumn.StringCount)
                    {
                        this.ColumnInfoByIndex.Add(detectedColumn.ColumnIndex, new ColumnInfo(detectedColumn.Name, typeof(double)));
                    }
                    else
                    {
                        // Also reached when nothing was tallied, as for a column holding only
                        // empty strings or nulls.
                        this.ColumnInfoByIndex.Add(detectedColumn.ColumnIndex, new ColumnInfo(detectedColumn.Name, typeof(string)));
                    }
                }
            }

            // Mapped columns that never appear in the data still get an index, after all the
            // detected columns, once.
            foreach (var mapObject in _mapping)
            {
                // Matched by name in ColumnInfoByIndex and never added to indexByName, so such a
                // column stays null in every block.
                if (!this.ColumnInfoByIndex.Values.Any(column => column.Name == mapObject.Key))
                {
                    this.ColumnInfoByIndex.Add(this.totalColumnCount, new ColumnInfo(mapObject.Key, DataTypeHelper.SelectType(mapObject.Value.Type)));
                    this.totalColumnCount++;
                }
            }
        }


        /// <summary>
        /// Each iteration writes only its own row, and Parallel.For returns after all rows are
        /// copied, so the block is complete before it is yielded.
        /// </summary>
        private void ParseBlock(int count, Dictionary<string, object>[] block)
        {
            Parallel.For(0, count, i =>
            {
                ParseObject(i, block[i]);
            });
        }

        /// <summary>
        /// Places each value at its name's column. Keys with no index are skipped, and columns the
        /// object lacks stay null.
        /// </summary>
        private void ParseObject(int rowIndex, Dictionary<string, object> obj)
        {
            foreach (var element in obj)
            {
                if(indexByName.ContainsKey(element.Key))
                {
                    _dataBlock[rowIndex, indexByName[element.Key]] = element.Value;
                }
            }
        }
    }
}
