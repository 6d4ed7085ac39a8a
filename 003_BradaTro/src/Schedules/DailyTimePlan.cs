/*
 * Describes one day's work schedule as start and end times, a lunch window, two break windows and
 * day-off, holiday and whole-day flags, in a form that XmlSerializer and BinaryFormatter can
 * persist. The constructors differ only in which times they set. Unset times stay
 * DateTime.MinValue, IsWholeDay is true only after the parameterless constructor, and IsFake is
 * true only after the single-string one.
 */
using System;

namespace BradaTro.Schedules
{
    [Serializable()]
    [System.Xml.Serialization.XmlType()]
    public class DailyTimePlan
    {
        /// <summary>
        /// A public field rather than a property; XmlSerializer still writes it, so it round-trips
        /// with the plan.
        /// </summary>
        public Boolean IsFake;

        public long DbID { get; set; }
        public String Name { get;set; }

        public Boolean IsDayOff { get; set; }
        public Boolean IsHolyday { get; set; }
        public Boolean IsWholeDay { get; set; }

        public DateTime LunchStartTime { get; set; }
        
        public DateTime LunchEndTime  { get; set; }

        public DateTime StartTime { get; set; }
        
        public DateTime EndTime  { get; set; }
        
        public DateTime Break1StartTime { get; set; }
        
        public DateTime Break1EndTime  { get; set; }
        
        public DateTime Break2StartTime  { get; set; }
        
        public DateTime Break2EndTime  { get; set; }

        /// <summary>
        /// Read from StartTime's date, not its time: a plan built on DateTime.MinValue, as the
        /// fallback plans in StandardWeekTimeTable are, reports Monday whatever day it is assigned
        /// to.
        /// </summary>
        public DayOfWeek StartDayOfWeek
        {
            get
            {
                return StartTime.DayOfWeek;
            }
        }

        public DayOfWeek EndDayOfWeek
        {
            get
            {
                return EndTime.DayOfWeek;
            }
        }

        public DailyTimePlan()
        {
              IsWholeDay = true;
        }

        public DailyTimePlan(DateTime startTime, DateTime endTime,
                             DateTime lunchStart, DateTime lunchEnd,
                             DateTime break1start, DateTime break1end, 
                             DateTime break2start, DateTime break2end )
        {
            Break1StartTime = break1start;
            Break1EndTime = break1end;
            Break2StartTime = break2start;
            Break2EndTime = break2end;
            
            StartTime = startTime;
            EndTime = endTime;
            LunchStartTime = lunchStart;
            LunchEndTime = lunchEnd;
            IsWholeDay = false;
        }

        public DailyTimePlan(DateTime startTime, DateTime endTime,
                              DateTime lunchStart, DateTime lunchEnd)
        {
              StartTime = startTime;
              EndTime = endTime;
              LunchStartTime = lunchStart;
              LunchEndTime = lunchEnd;
              IsWholeDay = false;
        }

        /// <summary>
        /// Every break start and end is set to LunchEndTime, so both breaks have zero length; they
        /// read the property assigned just above, so the order of these assignments matters.
        /// </summary>
        public DailyTimePlan(String name, DateTime startTime, DateTime endTime,
                      DateTime lunchStart, DateTime lunchEnd, Boolean isDayOff = false, Boolean isHolyday = false)
        {
            Name = name;
            StartTime = startTime;
            EndTime = endTime;
            LunchStartTime = lunchStart;
            LunchEndTime = lunchEnd;
            Break1EndTime = LunchEndTime;
            Break1StartTime = LunchEndTime;
            Break2EndTime = LunchEndTime;
            Break2StartTime = LunchEndTime;
            IsDayOff = isDayOff;
            IsHolyday = isHolyday;
            IsWholeDay = false;
        }

        /// <summary>
        /// Marks a named placeholder: only Name and IsFake are set, so every time reads as
        /// DateTime.MinValue.
        /// </summary>
        public DailyTimePlan(String v)
        {
            Name = v;
            IsFake = true;
            IsWholeDay = false;
        }

    }

  
}
