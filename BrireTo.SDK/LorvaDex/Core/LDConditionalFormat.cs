/*
 * Data holder for one conditional format: an id, a row range and a column range given by first and
 * last indices, two float values and a FormatType.
 */
using System.Numerics;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class LDConditionalFormat
    {
        public int Id { get; set; }
        public int RowFirst { get; set; }
        public int RowLast { get; set; }
        public int ColFirst { get; set; }
        public int ColLast { get; set; }
        public float ValOne { get; set; }
        public float ValTwo { get; set; }
        public FormatType fmtId { get; set; }
    }
}
