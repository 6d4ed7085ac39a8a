/*
 * Fills a WeeklyTimePlan with Monday-to-Friday work days and Saturday/Sunday days off, either from
 * a start hour or from named presets, then measures how much of a time range falls inside the work
 * hours. GetWorkTimeInRange clips a same-day range to that day's shift; a longer range adds the
 * clipped first and last days and the full shifts of the days between. When lunch is to be taken,
 * RemoveLunchTime subtracts each span's overlap with that day's lunch. The filling methods expect
 * WorkDays to hold none of the seven days yet.
 */
using BradaTro.Schedules;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BradaTro.Schedules
{
    public class StandardWeekTimeTable
    {

        public WeeklyTimePlan weekPlan;

        /// <summary>
        /// Only changes the order in which Saturday and Sunday are inserted; both branches of each
        /// filling method give the same days the same plans.
        /// </summary>
        private Boolean ISO8601;

        public StandardWeekTimeTable(Boolean ISO8601=true)
        {
            this.ISO8601 = ISO8601;
            weekPlan = new WeeklyTimePlan();
        }



        /// <summary>
        /// Work days run nine hours from whStart, with a one-hour lunch starting four hours in:
        /// whStart 08:00 gives 08:00–17:00 and lunch 12:00–13:00. Weekend days get all four times
        /// equal to whStart, so they contribute no work time.
        /// </summary>
        public void MakeStandart(DateTime whStart, DateTime whEnd)
        {
            if (ISO8601)
            {
                for (int i = 1; i < 6; i++)
                {
                    // (DayOfWeek)1 to 5 are Monday to Friday; each day gets its own new plan
                    // object.
                    weekPlan.WorkDays.Add((DayOfWeek)i, 
                            new DailyTimePlan(whStart, whStart.AddHours(9), whStart.AddHours(4), whStart.AddHours(5)));
                }

                weekPlan.WorkDays.Add(DayOfWeek.Saturday,
                          new DailyTimePlan(whStart, whStart, whStart, whStart));

                weekPlan.WorkDays.Add(DayOfWeek.Sunday,
                          new DailyTimePlan(whStart, whStart, whStart, whStart));
            }
            else
            {
                // Not ISO 8601 - StartWeek from Sunday; the work days are still Monday to Friday
                for (int i = 1; i < 6; i++)
                {
                    weekPlan.WorkDays.Add((DayOfWeek)i, 
                            new DailyTimePlan(whStart, whStart.AddHours(9), whStart.AddHours(4), whStart.AddHours(5)));
                }

                weekPlan.WorkDays.Add(DayOfWeek.Sunday,
                        new DailyTimePlan(whStart, whStart, whStart, whStart));

                weekPlan.WorkDays.Add(DayOfWeek.Saturday,
                        new DailyTimePlan(whStart, whStart, whStart, whStart));
            }


        }

 

        /// <summary>
        /// "965" and "855" pair the "9-6" or "8-5" preset with "DayOff"; "247" uses "0-24" for all
        /// seven days; any other name falls back to the "9-6"/"DayOff" pair but keeps its own name
        /// as the week's name.
        /// </summary>
        public void MakeStandart(String planName, ObservableCollection<DailyTimePlan> presetDailyPlans)
        {
            switch (planName)
            {
                case "965":
                    DailyTimePlan workDayPlan965 = WeeklyTimePlan.GetDayPlan("9-6", presetDailyPlans);
                    DailyTimePlan dayOffPlan965 = WeeklyTimePlan.GetDayPlan("DayOff", presetDailyPlans);
                    SetWithPresetDailyPlans("965", workDayPlan965, dayOffPlan965);
                    break;
                case "855":
                    DailyTimePlan workDayPlan855 = WeeklyTimePlan.GetDayPlan("8-5", presetDailyPlans);
                    DailyTimePlan dayOffPlan855 = WeeklyTimePlan.GetDayPlan("DayOff", presetDailyPlans);
                    SetWithPresetDailyPlans("855", workDayPlan855, dayOffPlan855);
                    break;
                case "247":
                    DailyTimePlan twentyFourSevenPlan = WeeklyTimePlan.GetDayPlan("0-24", presetDailyPlans);
                    // If "0-24" is missing, both arguments are null, so the week gets the 8-5
                    // workday and DayOff weekend fallbacks rather than round-the-clock days.
                    SetWithPresetDailyPlans("247", twentyFourSevenPlan, twentyFourSevenPlan);
                    break;
                default:
                    DailyTimePlan workDayPlanDef = WeeklyTimePlan.GetDayPlan("9-6", presetDailyPlans);
                    DailyTimePlan dayOffPlanDef = WeeklyTimePlan.GetDayPlan("DayOff", presetDailyPlans);
                    SetWithPresetDailyPlans(planName, workDayPlanDef, dayOffPlanDef);
                    break;
            }
            weekPlan.Name = planName;
        }


        /// <summary>
        /// A null preset is replaced by a fallback built on DateTime.MinValue and created anew for
        /// each day; a non-null preset is shared by every day it fills.
        /// </summary>
        private void SetWithPresetDailyPlans(String weeklyPlanName, DailyTimePlan workDayPlan, DailyTimePlan dayOffPlan)
        {
            if (ISO8601)
            {
                for (int i = 1; i < 6; i++)
                {
                    // Fallback work day: 08:00–17:00 with lunch 12:00–14:00, named "8-5", so its
                    // lunch is two hours against the one hour of the DateTime-based overload.
                    weekPlan.WorkDays.Add((DayOfWeek)i,
                            workDayPlan != null ? workDayPlan : new DailyTimePlan(DateTime.MinValue.AddHours(8),DateTime.MinValue.AddHours(17),DateTime.MinValue.AddHours(12),DateTime.MinValue.AddHours(14)){ Name = "8-5"});
                }

                // Fallback day off: all times are DateTime.MinValue and IsDayOff is true, so its
                // shift length and lunch are both zero.
                weekPlan.WorkDays.Add(DayOfWeek.Saturday,
                         dayOffPlan != null ? dayOffPlan : new DailyTimePlan("DayOff", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true));
                        
                weekPlan.WorkDays.Add(DayOfWeek.Sunday,
                        dayOffPlan != null ? dayOffPlan : new DailyTimePlan("DayOff", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true));
            }
            else
            {
                // Not ISO 8601 - StartWeek from Sunday; the work days are still Monday to Friday
                for (int i = 1; i < 6; i++)
                {
                    weekPlan.WorkDays.Add((DayOfWeek)i,
                              workDayPlan != null ? workDayPlan : new DailyTimePlan(DateTime.MinValue.AddHours(8), DateTime.MinValue.AddHours(17), DateTime.MinValue.AddHours(12), DateTime.MinValue.AddHours(14)) { Name = "8-5" });
                }

                weekPlan.WorkDays.Add(DayOfWeek.Sunday,
                        dayOffPlan != null ? dayOffPlan : new DailyTimePlan("DayOff", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true));

                weekPlan.WorkDays.Add(DayOfWeek.Saturday,
                        dayOffPlan != null ? dayOffPlan : new DailyTimePlan("DayOff", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true));
            }
        }

        /// <summary>
        /// Days missing from WorkDays count as zero; IsDayOff, IsHolyday and IsWholeDay are not
        /// read, only the stored times.
        /// </summary>
        public TimeSpan GetWorkTimeInRange(DateTime start, DateTime end, Boolean takeLunch)
        {
            TimeSpan result = new TimeSpan();

            // Dates are compared, not times: 23:00 to 01:00 the next day takes the multi-day
            // branch.
            if (start.Date == end.Date) // GetWorkTime in one DAY. Рабочее время определено одним днём.
            {
                // Рабочий лень нужен для ограничения.
                if (weekPlan.WorkDays.ContainsKey(start.DayOfWeek))
                {
                    // Worked case with a 09:00–18:00 shift and lunch 13:00–14:00: start 10:00 and
                    // end 16:00 reach the inner else and give 6 h; with takeLunch, RemoveLunchTime
                    // removes the full hour, leaving 5 h.
                    if (start.TimeOfDay > weekPlan.WorkDays[start.DayOfWeek].StartTime.TimeOfDay) // Если начальное время > начала робочего дня
                    {
                        if (end.TimeOfDay > weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay) // Если конечное время > конеца рабочего дня
                        {
                            // A start after the shift's end would give a negative span, so it is
                            // clamped to zero.
                            result += weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay >= start.TimeOfDay ? weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay - start.TimeOfDay : new TimeSpan(0);
                        }
                        else
                        {
                            result += end.TimeOfDay - start.TimeOfDay;
                        }
                    }
                    else // Если начальное время < начала рабочего дня
                    {
                        if (end.TimeOfDay > weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay) // Конечное > конца рабочего дня
                        {
                            // The whole shift length comes from full DateTime subtraction, so it
                            // assumes the plan's StartTime and EndTime share a date.
                            result += (weekPlan.WorkDays[start.DayOfWeek].EndTime - weekPlan.WorkDays[start.DayOfWeek].StartTime);
                        }
                        else // Конечное < конца рабочего дня
                        {
                            // An end before the shift starts is clamped to zero.
                            result += end.TimeOfDay >= weekPlan.WorkDays[start.DayOfWeek].StartTime.TimeOfDay ? end.TimeOfDay - weekPlan.WorkDays[start.DayOfWeek].StartTime.TimeOfDay : new TimeSpan(0);
                        }
                    }

                    if (takeLunch)
                    {

                        DayOfWeek d = start.DayOfWeek;
                        // The unclipped start and end are passed: 07:00–13:30 against lunch
                        // 13:00–14:00 removes 30 min from the 4.5 h counted from 09:00, leaving 4
                        // h.
                        result =   RemoveLunchTime( start,  end, result, d);
                    }
                }

            }
            else
            {
                // More days. than one IF Take lunch. Если нужно вычесть время на обед
                if (takeLunch)
                {
                    // The first day runs from start to that day's shift end and the last day from
                    // the shift start to end; each clipped span has its own lunch overlap removed
                    // before the two are added.
                    result += 
                        RemoveLunchTime(start, GetSchiftDateTimeEndForDay(start), GetFirstDayRealWorkTime(start), start.DayOfWeek) +
                        RemoveLunchTime(GetSchiftDateTimeStartForDay(end), end, GetLastDayRealWorkTime(end), end.DayOfWeek);
                }
                // if not take Lunch. 
                else
                {
                    result += GetFirstDayRealWorkTime(start) + GetLastDayRealWorkTime(end);
                }

                // Count days between start and end. Количество дней между днями начала и конца
                DateTime tmp = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);

                // Only days strictly between the first and last are visited: Monday 15:00 to
                // Thursday 11:00 gives daysBetween 3, so the loop runs twice, for Tuesday and
                // Wednesday.
                int daysBetween = (end.Date - start.Date).Days;
                for (int i = 0; i < daysBetween - 1; i++)
                {
                    tmp = tmp.AddDays(1);
                    // Days without a plan are skipped; days off built with equal times still pass
                    // but add a zero-length shift.
                    if (!weekPlan.WorkDays.ContainsKey(tmp.DayOfWeek))
                        continue;

                    if (takeLunch)
                    {
                        // Если нужно вычесть время на обед
                        result += (weekPlan.WorkDays[tmp.DayOfWeek].EndTime - weekPlan.WorkDays[tmp.DayOfWeek].StartTime);
                        // Lunch is subtracted from the running total, which works because
                        // RemoveLunchTime only subtracts; a shift spanning the whole lunch loses
                        // exactly one lunch length per day.
                        result = RemoveLunchTime(GetSchiftDateTimeStartForDay(tmp), GetSchiftDateTimeEndForDay(tmp), result, tmp.DayOfWeek); 
                    }
                    else // Если не нужно вычесть время на обед
                    {
                        result += (weekPlan.WorkDays[tmp.DayOfWeek].EndTime - weekPlan.WorkDays[tmp.DayOfWeek].StartTime);
                    }
                }
            }
            return result;
        }
        

        // This Method SUPPOSE THAT StartTime is BIGGER that LunchStartTime
        private TimeSpan RemoveLunchTime(DateTime start, DateTime end, TimeSpan wtime, DayOfWeek wday)
        {
            // Subtracts the overlap of the range start–end with the day's lunch from wtime. With
            // lunch 12:00–13:00: 10:00–16:00 removes 60 min, 10:00–12:20 removes 20 min,
            // 12:30–16:00 removes 30 min, 12:15–12:45 removes 30 min, and a range starting after
            // 13:00 removes nothing.
            if (start.TimeOfDay <= weekPlan.WorkDays[wday].LunchStartTime.TimeOfDay)  // начало рабочих суток ДО начала обеда?
            {
                if (end.TimeOfDay >= weekPlan.WorkDays[wday].LunchEndTime.TimeOfDay) // конец интервала ПОСЛЕ того как закончился обед
                {
                    // The full lunch length, from whole DateTime subtraction of the lunch times.
                    wtime -= weekPlan.WorkDays[wday].LunchEndTime - weekPlan.WorkDays[wday].LunchStartTime; // Вычитаем весь обед
                }

                if (end.TimeOfDay < weekPlan.WorkDays[wday].LunchEndTime.TimeOfDay && end.TimeOfDay > weekPlan.WorkDays[wday].LunchStartTime.TimeOfDay)
                {
                    wtime -= end.TimeOfDay - weekPlan.WorkDays[wday].LunchStartTime.TimeOfDay;//Вычитаем время от начала обеда до конца подсчёта времени
                }
            }
            else
            {
                if (start.TimeOfDay <= weekPlan.WorkDays[wday].LunchEndTime.TimeOfDay)
                {
                    if (end.TimeOfDay >= weekPlan.WorkDays[wday].LunchEndTime.TimeOfDay) // конец интервала ПОСЛЕ того как закончился обед
                    {
                        wtime -= weekPlan.WorkDays[wday].LunchEndTime.TimeOfDay - start.TimeOfDay;//Вычитаем время от начала рабочего дня до конца подсчёта времени
                    }
                    else
                    {
                        wtime -= end.TimeOfDay - start.TimeOfDay; // Вычитаем время начала подсчёта до конца
                    }
                }
            }
            return wtime;

        }

        /// <summary>
        /// Midnight of the given day plus the plan's end time of day; a day without a plan yields
        /// plain midnight. A Tuesday with a 09:00–18:00 plan gives that Tuesday at 18:00.
        /// </summary>
        private DateTime GetSchiftDateTimeEndForDay(DateTime day)
        {
            DateTime tmp = new DateTime(day.Year, day.Month, day.Day, 0, 0, 0);
            if (weekPlan.WorkDays.ContainsKey(day.DayOfWeek))
            {
                return tmp + weekPlan.WorkDays[day.DayOfWeek].EndTime.TimeOfDay;
            }
            else
            {
                return tmp;
            }
        }

        private DateTime GetSchiftDateTimeStartForDay(DateTime day)
        {
            DateTime tmp = new DateTime(day.Year, day.Month, day.Day, 0, 0, 0);
            if (weekPlan.WorkDays.ContainsKey(day.DayOfWeek))
            {
                return tmp + weekPlan.WorkDays[day.DayOfWeek].StartTime.TimeOfDay;
            }
            else
            {
                return tmp;
            }
        }

        /// <summary>
        /// Work time from start to the end of its day's shift: with 09:00–18:00, start 15:00 gives
        /// 3 h, start 19:00 gives zero, and start 08:00 gives the whole 9 h.
        /// </summary>
        private TimeSpan GetFirstDayRealWorkTime(DateTime start)
        {
            if (weekPlan.WorkDays.ContainsKey(start.DayOfWeek))
            {
                if (weekPlan.WorkDays[start.DayOfWeek].StartTime.TimeOfDay < start.TimeOfDay)
                    return weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay >= start.TimeOfDay ? weekPlan.WorkDays[start.DayOfWeek].EndTime.TimeOfDay - start.TimeOfDay : new TimeSpan(0);
                else
                    return weekPlan.WorkDays[start.DayOfWeek].EndTime - weekPlan.WorkDays[start.DayOfWeek].StartTime;
            }
            else return new TimeSpan();
        }

        /// <summary>
        /// Work time from the shift start up to end: with 09:00–18:00, end 11:00 gives 2 h, end
        /// 07:00 gives zero, and end 18:00 or later gives the whole 9 h.
        /// </summary>
        private TimeSpan GetLastDayRealWorkTime(DateTime end)
        {
            if (weekPlan.WorkDays.ContainsKey(end.DayOfWeek)) 
            {
                if (weekPlan.WorkDays[end.DayOfWeek].EndTime.TimeOfDay > end.TimeOfDay)
                    return end.TimeOfDay >= weekPlan.WorkDays[end.DayOfWeek].StartTime.TimeOfDay ? end.TimeOfDay - weekPlan.WorkDays[end.DayOfWeek].StartTime.TimeOfDay : new TimeSpan(0);
                else
                    return weekPlan.WorkDays[end.DayOfWeek].EndTime - weekPlan.WorkDays[end.DayOfWeek].StartTime;
            }
            else return new TimeSpan();
        }
    }
}
