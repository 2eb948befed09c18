/*
 * Pairs a CDE with its nullable modification date, a status for the other date, and an error
 * string.
 */
using System;

namespace SheetCDEDate
{
    public struct Date
    {
        public NN<ICde> cde;
        public DateTime? dateCdeModified;
        public OtherDateStatus otherCdeStatus;
        public string errorString;
    }

    public enum OtherDateStatus
    {
        IS_LOADING,
        OFFLINE,
        ERROR
    }
}
