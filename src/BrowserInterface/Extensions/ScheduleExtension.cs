/*
 * Provides ordering and keyword filtering for sequences of schedules, with the ordering driven by
 * the sort types declared in GetScheduleDataList. Both methods are extension methods over
 * IEnumerable of Schedule.
 */
using SignageWin.Persistences.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SignageWin.BrowserInterface.Extensions
{
    public static class ScheduleExtension
    {
        /// <summary>
        /// Returns IOrderedEnumerable so callers can chain ThenBy. PrimaryKeyAscending and any
        /// value not listed fall through to ordering by Id ascending.
        /// </summary>
        public static IOrderedEnumerable<Schedule> Sort(
            this IEnumerable<Schedule> schedules, GetScheduleDataList.SortTypes sortType)
        {
            switch (sortType)
            {
                case GetScheduleDataList.SortTypes.PrimaryKeyDescending:
                    return schedules.OrderByDescending(s => s.Id);
                case GetScheduleDataList.SortTypes.NameAscending:
                    return schedules.OrderBy(s => s.Name);
                case GetScheduleDataList.SortTypes.NameDescending:
                    return schedules.OrderByDescending(s => s.Name);
                case GetScheduleDataList.SortTypes.CreateByAscending:
                    return schedules.OrderBy(s => s.CreatedAt);
                case GetScheduleDataList.SortTypes.CreateByDecsending:
                    return schedules.OrderByDescending(s => s.CreatedAt);
                case GetScheduleDataList.SortTypes.UpdateByAscending:
                    return schedules.OrderBy(s => s.UpdatedAt);
                case GetScheduleDataList.SortTypes.UpdateByDecsending:
                    return schedules.OrderByDescending(s => s.UpdatedAt);
                case GetScheduleDataList.SortTypes.PrimaryKeyAscending:
                default:
                    return schedules.OrderBy(s => s.Id);
            }
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until the result is enumerated. The match is a
        /// case-sensitive ordinal test: "Lob" matches "Lobby A" but not "lobby". A null Name or
        /// keyword throws only during enumeration.
        /// </summary>
        public static IEnumerable<Schedule> Contains(this IEnumerable<Schedule> schedules,string keyword)
        {
            foreach(var s in schedules)
            {
                if(s.Name.Contains(keyword))
                {
                    yield return s;
                }
            }
        }
    }
}
