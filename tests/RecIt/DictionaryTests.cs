using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.RecIt {
    public class DictionaryTests {
        // The client's Dictionary.txt as shipped beside RecIt.exe (copied from 004_RecIt/src).
        private static readonly string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "004_RecIt", "src")) + Path.DirectorySeparatorChar;

        [Fact]
        public void TheClientsDictionaryGivesEveryKeyInBothLanguages() {
            var en = new global::ControlsDic.ControlsDic("en", dir).current_dic;
            var ru = new global::ControlsDic.ControlsDic("ru", dir).current_dic;
            Assert.Equal(en.Keys.OrderBy(k => k), ru.Keys.OrderBy(k => k));
            // The login dialog relabels its controls by finding the key whose English text they show.
            foreach (string text in new[] { "Language", "Server", "Port", "Login", "Password", "Store and use next time", "Apply", "Cancel" })
                Assert.Contains(en, p => p.Value == text && ru[p.Key] != text);
        }
    }
}
