/*
 * Maps each DateFormatID to a .NET custom date pattern with slash separators. The indexer returns
 * that pattern, or throws a FormatException when the ID has no entry. Undefined shares the
 * yy/MM/dd pattern of yymmdd.
 */
using System;
using System.Collections.Generic;

namespace TortaTia
{
    //--------------------------------------------------
    //Definition of DateFormatID

    public enum DateFormatID : ushort
    {
        Undefined = 0,
        yymmdd = 16,
        ddmmyy = 17,
        mmddyy = 18,
        yyyymmdd = 19,
        ddmmyyyy = 20,
        mmddyyyy = 21,
        /// <summary>
        /// mmdd has no entry in the constructor's list, so asking the indexer for it throws.
        /// </summary>
        mmdd = 48
    }

    public class DateFormatList
    {
        Dictionary<DateFormatID, string> dateFormatList = new Dictionary<DateFormatID, string>();

        public DateFormatList()
        {
            dateFormatList.Add(DateFormatID.Undefined, "yy/MM/dd");
            dateFormatList.Add(DateFormatID.yymmdd, "yy/MM/dd");
            dateFormatList.Add(DateFormatID.ddmmyy, "dd/MM/yy");
            dateFormatList.Add(DateFormatID.mmddyy, "MM/dd/yy");
            dateFormatList.Add(DateFormatID.yyyymmdd, "yyyy/MM/dd");
            dateFormatList.Add(DateFormatID.ddmmyyyy, "dd/MM/yyyy");
            dateFormatList.Add(DateFormatID.mmddyyyy, "MM/dd/yyyy");
        }

        public string this[DateFormatID id]
        {
            get{
                string value;
                // TryGetValue means a missing ID reaches callers as a FormatException rather than
                // a KeyNotFoundException.
                if (!dateFormatList.TryGetValue(id, out value))
                {
                    throw new FormatException("Unsupported CSV date format was specified.");
                }
                return value;
            }
        }
    }
}
