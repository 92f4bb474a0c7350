/*
 * Holds one edit band as a mutable record. It stores current and previous values of the action,
 * the begin and end positions with their times, and the offset, plus a last-band flag. Each
 * property reads and writes its own field or auto-property, with no checks and no links between
 * fields. Begin and End are ints, while their time counterparts are longs.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using System;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandInfo : BrireTo.SDK.LorvaDex.Interface.IEditBandInfo
    {
        int _id;
        EditBandAction _action;
        EditBandAction _prevAction;
        int _begin;
        int _end;
        int _prevBegin;
        int _prevEnd;
        float _offset;
        float _prevOffset;
        bool _lastBand;

        public int Id 
        {
            get { return _id; }
            set { _id = value; }
        }
        public EditBandAction Action
        {
            get { return _action; }
            set { _action = value; }
        }
        public EditBandAction PrevAction
        {
            get { return _prevAction; }
            set { _prevAction = value; }
        }
        public int Begin
        {
            get { return _begin; }
            set { _begin = value; }
        }
        public long BeginTime { get; set; }

        public int End
        {
            get { return _end; }
            set { _end = value; }
        }
        public long EndTime { get; set; }

        public int PrevBegin
        {
            get { return _prevBegin; }
            set { _prevBegin = value; }
        }
        public long PrevBeginTime { get; set; }
        public int PrevEnd
        {
            get { return _prevEnd; }
            set { _prevEnd = value; }
        }
        public long PrevEndTime { get; set; }

        public float Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }
        public float PrevOffset
        {
            get { return _prevOffset; }
            set { _prevOffset = value; }
        }
        public bool LastBand
        {
            get { return _lastBand; }
            set { _lastBand = value; }
        }
        /// <summary>
        /// The default band has id 0, action Offset, all positions and times 0, and offset 0.0f.
        /// </summary>
        public EditBandInfo() : this(0, EditBandAction.Offset, 0, 0, 0, 0, 0.0f) {}

        /// <summary>
        /// The copy takes only the current values. PrevAction, PrevBegin, PrevBeginTime, PrevEnd,
        /// PrevEndTime, PrevOffset and LastBand keep their type defaults, such as 0 and false, in
        /// the new instance.
        /// </summary>
        public EditBandInfo(EditBandInfo src) : 
            this(src.Id, src.Action, src.Begin, src.BeginTime, src.End, src.EndTime, src.Offset) { }

        /// <summary>
        /// The Prev fields and LastBand are not set here and stay at their defaults until assigned.
        /// </summary>
        public EditBandInfo(int id, EditBandAction action, int begin, long beginTime, int end, long endTime, float offset)
        {
            _id = id;
            _action = action;
            _begin = begin;
            BeginTime = beginTime;
            _end = end;
            EndTime = endTime;
            _offset = offset;
        }
    }
}
