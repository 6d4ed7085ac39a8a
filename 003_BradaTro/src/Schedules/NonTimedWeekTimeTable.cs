/*
 * Builds a weekly plan named "24/7" that gives all seven days the preset daily plan called "0-24",
 * or a fresh parameterless DailyTimePlan per day when the presets lack it.
 */
using System;
using System.Collections.ObjectModel;


namespace BradaTro.Schedules
{
    public class NonTimedWeekTimeTable
    {
        public WeeklyTimePlan weekPlan;

        public NonTimedWeekTimeTable(ObservableCollection<DailyTimePlan> presetDayPlans)
        {
            weekPlan = new WeeklyTimePlan();

            for (int i = 0; i < 7; i++)
            {
                DailyTimePlan dayPlan = WeeklyTimePlan.GetDayPlan("0-24", presetDayPlans);
                // A found preset is the same object on every day, so editing one day's plan
                // changes the whole week.
                weekPlan.WorkDays.Add((DayOfWeek)i, dayPlan != null ? dayPlan: new DailyTimePlan() { Name = "0-24" }); // Если не заданы предопределённые параметры плана роботы.
            }

            weekPlan.Name = "24/7";
        }
    }
}
