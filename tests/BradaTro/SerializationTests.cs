using System;
using System.IO;
using BradaTro.Schedules;
using BradaTro.Serialization;
using Xunit;

namespace Tests.BradaTro {
    public class SerializationTests {
        private static WeeklyTimePlan Plan() {
            var standard = new StandardWeekTimeTable();
            standard.MakeStandart(new DateTime(2024, 1, 1, 9, 0, 0), new DateTime(2024, 1, 1, 18, 0, 0));
            standard.weekPlan.Name = "office";
            return standard.weekPlan;
        }

        private static void AssertSamePlan(WeeklyTimePlan expected, object actual) {
            var plan = Assert.IsType<WeeklyTimePlan>(actual);
            Assert.Equal(expected.Name, plan.Name);
            // WorkDays is a dictionary keyed by weekday, so the keys must come back as well as the
            // values.
            Assert.Equal(expected.WorkDays.Keys, plan.WorkDays.Keys);
            Assert.Equal(expected.WorkDays[DayOfWeek.Monday].LunchEndTime, plan.WorkDays[DayOfWeek.Monday].LunchEndTime);
            Assert.Equal(expected.WorkDays[DayOfWeek.Sunday].EndTime, plan.WorkDays[DayOfWeek.Sunday].EndTime);
        }

        [Fact]
        public void ObjectsWithADictionaryRoundTripThroughBase64AndXml() {
            WeeklyTimePlan plan = Plan();

            object back = null;
            // Serialization returns a string, and Deserialization fills the object through the
            // ref.
            BinaryObjectSerialization.Deserialization(BinaryObjectSerialization.Serialization(plan), ref back);
            AssertSamePlan(plan, back);

            string xml = ObjectToXmlSerialization.SerializeObjToMemory(plan);
            // "<key>" shows the dictionary is written as key entries.
            Assert.Contains("<key>", xml);
            AssertSamePlan(plan, ObjectToXmlSerialization.DeserializeObjFromString(xml, typeof(WeeklyTimePlan)));

            string file = Path.Combine(TestSupport.NewFolder(), "plan.xml");
            Assert.True(ObjectToXmlSerialization.SerializeObjSettings(file, plan));
            AssertSamePlan(plan, ObjectToXmlSerialization.DeserializeObjSettings(file, typeof(WeeklyTimePlan)));
        }
    }
}
