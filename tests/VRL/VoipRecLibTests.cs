using System;
using System.IO;
using System.Linq;
using VRL;
using Xunit;

namespace Tests.VRL {
    public class VoipRecLibTests {
        [Fact]
        public void InterfacesAreListedAndLoopbackCaptureStartsAndStops() {
            // The loopback interface is found by its name "lo"; all the checks below use its
            // index.
            int lo = VrlCapture.LoopbackIndex();
            // An index equal to the count is one past the last interface, so there is no name for
            // it.
            Assert.Null(VoipRecLib.GetNICName(VoipRecLib.GetNICCount()));
            Assert.Contains("127.0.0.1", VoipRecLib.GetNIC_IP(lo));
            Assert.Equal("lo", VoipRecLib.GetNIC_FriendlyName(lo));
            Assert.StartsWith("MAC: ", VoipRecLib.GetNIC_MAC(lo));
            // libpcap describes its "any" pseudo-device (lo has no description).
            int any = Enumerable.Range(0, VoipRecLib.GetNICCount()).First(i => VoipRecLib.GetNICName(i) == "any");
            Assert.Contains("all interfaces", VoipRecLib.GetNICDescription(any));

            var vrl = new VoipRecLib(Path.Combine(TestSupport.NewFolder(), "errors.txt"), 0);
            string error = null;
            vrl.EvtInitializationError += m => error = m;
            // The same out-of-range index makes InitCapture fail, and the failure is reported
            // through EvtInitializationError.
            Assert.False(vrl.InitCapture(VoipRecLib.GetNICCount()));
            Assert.NotNull(error);

            // The working folder belongs to the whole process, so it is restored even if an
            // assertion fails.
            string before = Environment.CurrentDirectory;
            try {
                // The filter comes from flt.txt of the working folder, its lines joined.
                Environment.CurrentDirectory = TestSupport.NewFolder();
                File.WriteAllText("flt.txt", "udp and\n port 5060\n");
                Assert.True(vrl.InitCapture(lo));
                Assert.Equal("udp and port 5060", VoipRecLib.GetNicFilter());
            } finally {
                Environment.CurrentDirectory = before;
            }
            // By now the filter has already been read, so capture can start after the folder is
            // restored.
            vrl.StartCapture();
            Assert.True(vrl.IsCapturing);
            vrl.FreeCapture();
            Assert.False(vrl.IsCapturing);
        }

        [Fact]
        public void UnlicensedWithFourChannelsEveryKeyRefusedAndTheCountOnlyLowered() {
            var vrl = new VoipRecLib(Path.Combine(TestSupport.NewFolder(), "errors.txt"), 0);
            Assert.False(VoipRecLib.IsLicensed);
            Assert.Equal(4, vrl.licensedChnQty);
            Assert.Null(vrl.license);
            // The call returns null, yet afterwards license holds "NOT_ACTIVATED".
            Assert.Null(vrl.GetChannelCount());
            Assert.Equal("NOT_ACTIVATED", vrl.license.Item1);

            Assert.Null(vrl.SetLicenseKey("AAAA-BBBB-CCCC-DDDD", "app.txt", "err.txt"));
            Assert.False(VoipRecLib.IsLicensed);
            Assert.Equal(4, vrl.licensedChnQty);

            // A count above the licensed four is ignored, and a lower count is applied.
            vrl.SetChannelCount(16);
            Assert.Equal(4, vrl.licensedChnQty);
            vrl.SetChannelCount(2);
            Assert.Equal(2, vrl.licensedChnQty);
        }
    }
}
