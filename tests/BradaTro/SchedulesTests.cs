using System;
using System.Collections.ObjectModel;
using BradaTro.Schedules;
using Xunit;

namespace Tests.BradaTro {
    public class SchedulesTests {
        private static DateTime At(int day, int hour) {
            return new DateTime(2024, 1, day, hour, 0, 0); // 2024-01-01 is a Monday
        }

        [Fact]
        public void WeekPlansGiveTheWorkTimeInARange() {
            var standard = new StandardWeekTimeTable();
            standard.MakeStandart(At(1, 9), At(1, 18)); // 9 to 18, lunch 13 to 14, weekend free
            // 10 to 16 is 6 h; taking out the 13 to 14 lunch leaves 5, so true excludes lunch.
            Assert.Equal(TimeSpan.FromHours(5), standard.GetWorkTimeInRange(At(1, 10), At(1, 16), true));
            Assert.Equal(TimeSpan.FromHours(6), standard.GetWorkTimeInRange(At(1, 10), At(1, 16), false));
            // Friday 15:00 to Tuesday 11:00: 3 h on Friday, a weekend, 8 h on Monday and 2 h on Tuesday.
            Assert.Equal(TimeSpan.FromHours(13), standard.GetWorkTimeInRange(At(5, 15), At(9, 11), true));
            // This is one hour more than with lunch excluded, from Monday's lunch. The Friday and
            // Tuesday spans have none.
            Assert.Equal(TimeSpan.FromHours(14), standard.GetWorkTimeInRange(At(5, 15), At(9, 11), false));

            var presets = new ObservableCollection<DailyTimePlan> {
                new DailyTimePlan("9-6", At(1, 9), At(1, 18), At(1, 13), At(1, 14)),
                new DailyTimePlan("DayOff", DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true),
            };
            var preset = new StandardWeekTimeTable();
            // Each day is taken from the presets as the same instance, not a copy.
            preset.MakeStandart("965", presets);
            Assert.Equal("965", preset.weekPlan.Name);
            Assert.Same(presets[0], preset.weekPlan.WorkDays[DayOfWeek.Friday]);
            Assert.Same(presets[1], preset.weekPlan.WorkDays[DayOfWeek.Sunday]);
            // Work starts at 9, so 8 to 12 counts 3 h.
            Assert.Equal(TimeSpan.FromHours(3), preset.GetWorkTimeInRange(At(1, 8), At(1, 12), true));

            // A plan missing from the presets falls back to 8 to 17; a week from Sunday still works Monday to Friday.
            var fallback = new StandardWeekTimeTable(false);
            fallback.MakeStandart("855", presets);
            Assert.Equal("8-5", fallback.weekPlan.WorkDays[DayOfWeek.Friday].Name);
            Assert.True(fallback.weekPlan.WorkDays[DayOfWeek.Sunday].IsDayOff);
            Assert.Equal(TimeSpan.FromHours(7), fallback.GetWorkTimeInRange(At(5, 8), At(5, 17), true));
            var fromSunday = new StandardWeekTimeTable(false);
            fromSunday.MakeStandart(At(1, 9), At(1, 18));
            Assert.Equal(TimeSpan.FromHours(5), fromSunday.GetWorkTimeInRange(At(5, 10), At(5, 16), true));
            // Day 7 is a Sunday, a day off.
            Assert.Equal(TimeSpan.Zero, fromSunday.GetWorkTimeInRange(At(7, 10), At(7, 16), true));
        }
    }
}
