using System.Linq;
using System.Threading;
using BradaTro.ExtendedTypes;
using Xunit;

namespace Tests.BradaTro {
    public class BlockingListTests {
        [Fact]
        public void AddsRemovesAndEnumeratesFromSeveralThreads() {
            var list = new BlockingList<int>();
            for (int i = 0; i < 100; i++) list.Add(i);
            // Three threads add while one removes the first hundred and another enumerates.
            var adders = Enumerable.Range(1, 3).Select(t => new Thread(() => { for (int i = 0; i < 100; i++) list.Add(t * 1000 + i); })).ToList();
            var remover = new Thread(() => {
                for (int i = 0; i < 100; i += 2) list.Remove(i);
                // Only this thread removes and the adders only append, so the index found still
                // points at i when RemoveAt runs.
                for (int i = 1; i < 100; i += 2) list.RemoveAt(list.IndexOf(i));
            });
            int enumerated = 0;
            // Only this thread writes enumerated. Each of the 20 passes must enumerate the list to
            // the end while other threads change it, without throwing.
            var reader = new Thread(() => { for (int n = 0; n < 20; n++) enumerated += list.Count(x => x >= 0) > 0 ? 1 : 0; });
            var threads = adders.Concat(new[] { remover, reader }).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            Assert.Equal(20, enumerated);
            Assert.Equal(300, list.Count);
            // Once the first hundred are removed, only 1000..1099, 2000..2099 and 3000..3099 are
            // left. The adders interleave in any order, hence the sort.
            Assert.Equal(Enumerable.Range(1, 3).SelectMany(t => Enumerable.Range(t * 1000, 100)), list.OrderBy(x => x));
            Assert.Equal(1, list.RemoveAll(x => x == 2050));
            Assert.Equal(-1, list.IndexOf(2050));
            list.Clear();
            Assert.Equal(0, list.Count);

            foreach (int i in new[] { 1, 2, 3 }) list.Add(i);
            list[1] = 7;
            Assert.Equal(new[] { 1, 7, 3 }, list);
        }
    }
}
