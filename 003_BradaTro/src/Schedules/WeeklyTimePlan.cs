/*
 * Maps each DayOfWeek to its DailyTimePlan under a week name, and finds a preset daily plan by
 * name for the timetable builders.
 */
using System;
using System.Collections.ObjectModel;

using BradaTro.Settings;


namespace BradaTro.Schedules
{
    [Serializable()]
    [System.Xml.Serialization.XmlType()]
    public class WeeklyTimePlan
    {
        public String Name { get; set; }
        public DictionaryX<DayOfWeek, DailyTimePlan> WorkDays{get;set;}

        public WeeklyTimePlan()
        {
            Name = "Default";
            WorkDays = new DictionaryX<DayOfWeek,DailyTimePlan>();
        }

        /// <summary>
        /// new WeeklyTimePlan() binds to the parameterless constructor, which C# prefers over this
        /// one with its optional argument; both start with an empty WorkDays.
        /// </summary>
        public WeeklyTimePlan( String name="Default" )
        {
            Name = name;
            WorkDays = new DictionaryX<DayOfWeek, DailyTimePlan>();

        }

        /// <summary>
        /// A linear scan that returns the first plan whose Name matches exactly, case included, or
        /// null when none does.
        /// </summary>
        public static DailyTimePlan GetDayPlan(String planName, ObservableCollection<DailyTimePlan> presetDayPlans)
        {
            foreach (DailyTimePlan v in presetDayPlans)
            {
                if (v.Name == planName)
                {
                    return v;
                }
            }
            return null;
        }



    }
}
