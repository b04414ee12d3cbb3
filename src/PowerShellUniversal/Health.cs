/*
 * These are data shapes for a health snapshot and for table paging requests. Stats is a flat data
 * contract of counters, license details, environment names and host facts, and its Order numbers
 * fix the member sequence when it is serialized. TableQueryModel carries paging values, search
 * text and a list of TableSortModel entries. Each entry names a field and a column index, with a
 * direction and a priority.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class Stats : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public int RunningJobs { get; set; }
        [DataMember(Order = 3)]
        public int JobsRunToday { get; set; }
        [DataMember(Order = 4)]
        public int JobsFailedToday { get; set; }
        [DataMember(Order = 5)]
        public int JobsWaitingOnFeedback { get; set; }
        [DataMember(Order = 6)]
        public int Endpoints { get; set; }
        [DataMember(Order = 7)]
        public int RunningDashboards { get; set; }
        [DataMember(Order = 8)]
        public int Sessions { get; set; }
        [DataMember(Order = 9)]
        public bool Licensed { get; set; }
        [DataMember(Order = 10)]
        public DateTime LicenseExpiration { get; set; }
        [DataMember(Order = 11)]
        public string LicensedName { get; set; }
        [DataMember(Order = 12)]
        public string DefaultEnvironment { get; set; }
        [DataMember(Order = 13)]
        public string ApiEnvironment { get; set; }
        [DataMember(Order = 14)]
        public string SecurityEnvironment { get; set; }
        [DataMember(Order = 15)]
        public int Pages { get; set; }
        [DataMember(Order = 16)]
        public int ScheduledJobs { get; set; }
        [DataMember(Order = 17)]
        public string LicenseStatus { get; set; }
        [DataMember(Order = 18)]
        public string Computer { get; set; }
        [DataMember(Order = 19)]
        public long Processes { get; set; }

        /// <summary>
        /// The property is static, so one value is shared by all Stats objects, and it is read when
        /// a Stats is constructed.
        /// </summary>
        public static DateTime _uptime { get; set; }
        /// <summary>
        /// The initializer copies the static _uptime when the object is built. Setting _uptime
        /// later does not change Stats objects that already exist, and a Stats built before _uptime
        /// is set keeps DateTime.MinValue unless Uptime is assigned directly.
        /// </summary>
        [DataMember(Order = 20)]
        public DateTime Uptime { get; set; } = _uptime;
    }

    public class TableQueryModel
    {
        /// <summary>
        /// SortModel starts as an empty array rather than null, so callers can enumerate it without
        /// a null check.
        /// </summary>
        public IEnumerable<TableSortModel> SortModel { get; set; } = Array.Empty<TableSortModel>();
        public int PageIndex { get; set; }
        public int StartIndex { get; set; }
        public int PageSize { get; set; }
        public string SearchText { get; set; }
    }

    public class TableSortModel
    {
        public OrderDirection Direction { get; set; }
        public int Priority { get; set; }
        public string FieldName { get; set; }
        public int ColumnIndex { get; set; }
    }
}
