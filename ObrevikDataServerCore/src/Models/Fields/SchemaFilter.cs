/*
 * Groups filter settings under Any, Date, Number and String, plus an Advanced flag. No element is
 * created here, so each starts null.
 */
using System;

namespace Obrevik.DataServer.Core.Models.Fields
{
    public class SchemaFilter
    {
        public SchemaFilterElement Any { get; set; }
        public SchemaFilterElement Date { get; set; }
        public SchemaFilterElement Number { get; set; }
        public SchemaFilterElement String { get; set; }
        public bool Advanced { get; set; }
    }
}
