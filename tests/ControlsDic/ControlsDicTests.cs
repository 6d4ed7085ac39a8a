using System;
using System.IO;
using Xunit;

namespace Tests.ControlsDic {
    public class ControlsDicTests {
        private readonly string dir = TestSupport.NewFolder() + Path.DirectorySeparatorChar;

        public ControlsDicTests() {
            // Each line is locale, key and text; a locale with no line of its own, such as "de",
            // finds no dictionary.
            File.WriteAllLines(dir + "Dictionary.txt", new[] { "en,Apply,Apply", "ru,Apply,Применить", "ro,Apply,Aplică", "xx,Apply,?" });
        }

        [Fact]
        public void BothConstructorsChooseTheLocalesDictionary() {
            Assert.Equal("Применить", new global::ControlsDic.ControlsDic("ru", dir).current_dic["Apply"]);
            string before = Environment.CurrentDirectory;
            try {
                // The constructor with out reads Dictionary.txt from the current folder, which the
                // finally puts back for the tests that come after.
                Environment.CurrentDirectory = dir;
                var dic = new global::ControlsDic.ControlsDic("ro", out bool done);
                Assert.True(done);
                Assert.Equal("Aplică", dic.current_dic["Apply"]);
                new global::ControlsDic.ControlsDic("de", out done);
                Assert.False(done);
            } finally {
                Environment.CurrentDirectory = before;
            }
        }

        [Fact]
        public void WithoutTheFileThereIsNoDictionary() {
            string empty = TestSupport.NewFolder() + Path.DirectorySeparatorChar;
            // With no file, current_dic is null, not an empty dictionary.
            Assert.Null(new global::ControlsDic.ControlsDic("en", empty).current_dic);
            string before = Environment.CurrentDirectory;
            try {
                Environment.CurrentDirectory = empty;
                var dic = new global::ControlsDic.ControlsDic("en", out bool done);
                Assert.False(done);
                Assert.Null(dic.current_dic);
            } finally {
                Environment.CurrentDirectory = before;
            }
        }
    }
}
