/*
 * Describes one comment marker: its text, a row and column, a worksheet name, and two Unix
 * timestamps, one as UInt32 and one as UInt64.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using UnixTime = System.UInt32;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class MarkerInfo : BrireTo.SDK.LorvaDex.Interface.IMarkerInfo
    {
        public string Content { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// UnixTime is an alias for UInt32 declared at the top of this file.
        /// </summary>
        public UnixTime UnixTimeStamp { get; set; }
        public UInt64 UnixTimeStampMs { get; set; }
        public string Worksheet { get; set; }

        public MarkerInfo() : this(string.Empty, 0, 0, 0, 0, string.Empty) { }

        public MarkerInfo(MarkerInfo src) : this (src.Content, src.Row, src.Column, src.UnixTimeStamp, src.UnixTimeStampMs, src.Worksheet) { }
        /// <summary>
        /// Null content or worksheet becomes an empty string. The copy constructor passes all six
        /// values through here.
        /// </summary>
        public MarkerInfo(string content, int row, int column, UnixTime timeStamp, UInt64 timeStampMs, string worksheet)
        {
            Content = content ?? string.Empty;
            Row = row;
            Column = column;
            UnixTimeStamp = timeStamp;
            UnixTimeStampMs = timeStampMs;
            Worksheet = worksheet ?? string.Empty;
        }

    }
}
