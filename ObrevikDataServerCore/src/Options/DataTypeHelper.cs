/*
 * Maps a configured DataType to the CLR type a column is stored as: String to string, Number to
 * double, and Date to DateTime.
 */
using System;

namespace Obrevik.DataServer.Core.Options
{
    public class DataTypeHelper
    {
        public static Type SelectType(DataType type)
        {
            switch(type)
            {
                case DataType.String: return typeof(string);

                case DataType.Number: return typeof(double);

                case DataType.Date: return typeof(DateTime);

                // Any other value falls back to string.
                default: return typeof(string);
            }
        }
    }
}
