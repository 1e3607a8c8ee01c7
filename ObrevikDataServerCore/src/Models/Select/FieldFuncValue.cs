/*
 * Pairs a field with the name of a function applied to it.
 */
using System;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class FieldFuncValue
    {
        public Field Field { get; set; }
        public string Func { get; set; }
    }
}
