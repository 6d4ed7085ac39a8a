using System;
using System.IO;
using System.Linq;
using System.Threading;
using VRL;
using Xunit;

namespace Tests.VRL {
    /// <summary>SIP calls captured on lo: the caller's phone on 5062, the PBX (127.0.0.1) on 5060.</summary>
    public class SipCallTests : IDisposable {
        /// <summary>
        /// SipFilters reads its black and white lists from these files beside the build.
        /// </summary>
        static readonly string bl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bl.txt");
        static readonly string wl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wl.txt");
        readonly VrlCapture cap;
        static readonly string[] files = { bl, wl };
        /// <summary>
        /// Field initializers run before the constructor, so this keeps the files as they were
        /// before Lists overwrites them.
        /// </summary>
        readonly string[] saved = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();

        public SipCallTests() {
            // The lists are empty before the capture starts, so lists left from elsewhere filter
            // none of this test's calls.
            Lists("", "");
            cap = new VrlCapture();
            // Direction is judged against this PBX address: a call addressed to it is inbound.
            cap.vrl.SetPbxIP("127.0.0.1", "", "");
        }

        public void Dispose() {
            cap.Dispose();
            for (int i = 0; i < 2; i++)
                if (saved[i] == null) File.Delete(files[i]); else File.WriteAllText(files[i], saved[i]);
            SipFilters.ReloadLists();
        }

        static void Lists(string black, string white) {
            File.WriteAllText(bl, black);
            File.WriteAllText(wl, white);
            // The library keeps the lists it loaded until ReloadLists, as the white-list edit
            // below shows.
            SipFilters.ReloadLists();
        }

        const string Alice = "\"Alice\" <sip:101@127.0.0.1>;tag=a1";

        void Invite(string callId, string from, int rtp) =>
            cap.net.Send(5062, 5060, Loopback.Sip("INVITE sip:201@127.0.0.1 SIP/2.0", callId, from, "<sip:201@127.0.0.1>", "1 INVITE", Loopback.Sdp(rtp)));

        [Fact]
        public void ASipCallIsTrackedAndRecorded() {
            Invite("c1@127.0.0.1", Alice, 41000);
            const string bob = "<sip:201@127.0.0.1>;tag=b1";
            cap.net.Send(5060, 5062, Loopback.Sip("SIP/2.0 180 Ringing", "c1@127.0.0.1", Alice, bob, "1 INVITE"));
            cap.net.Send(5060, 5062, Loopback.Sip("SIP/2.0 200 OK", "c1@127.0.0.1", Alice, bob, "1 INVITE", Loopback.Sdp(41002)));
            cap.net.Send(5062, 5060, Loopback.Sip("ACK sip:201@127.0.0.1 SIP/2.0", "c1@127.0.0.1", Alice, bob, "1 ACK"));
            cap.Wait("CallConnected");

            SipConnection call = VoipRecLib.sipConnections["c1@127.0.0.1"];
            Assert.Equal("sip:101@127.0.0.1", call.CallerID);
            Assert.Equal("sip:201@127.0.0.1", call.CalleeID);
            Assert.Equal("Alice", call.From.Address.DisplayName);
            Assert.Equal("201", ((LumiSoft.Net.SIP_Uri)call.To.Address.Uri).User);
            Assert.Equal("127.0.0.1", call.RequestedUri.Host);
            Assert.True(call.InitTime <= call.ConnectTime);

            cap.net.SendRtp(41000, 41002, 0, 0x80, 50, 7);
            cap.net.SendRtp(41002, 41000, 0, 0xFF, 50, 8);
            cap.net.Send(5062, 5060, Loopback.Sip("BYE sip:201@127.0.0.1 SIP/2.0", "c1@127.0.0.1", Alice, bob, "2 BYE"));
            object[] idle = cap.Wait("CallIdle")[0];

            object[] offered = cap.All("CallOffered")[0];
            // The fields are channel, protocol, caller address, From, callee address and To. [7]
            // is the Call-ID.
            Assert.Equal(new object[] { 0, "SIP", "127.0.0.1:5062", "\"Alice\" <sip:101@127.0.0.1>", "127.0.0.1:5060", "<sip:201@127.0.0.1>" }, offered.Take(6));
            Assert.Equal("c1@127.0.0.1", offered[7]);
            // Addressed to the PBX: incoming.
            Assert.Equal((int)Vr2Directions.Inbound, offered[9]);
            Assert.Same(cap.All("StartRecord")[0][1], cap.Wait("RecordCompleted")[0][0]);
            // Ended by the caller.
            Assert.Equal(2, idle[12]);
            Assert.True((DateTime)idle[7] <= (DateTime)idle[8]);
            Assert.Empty(VoipRecLib.sipConnections);
            Assert.Equal(-1, VoipRecLib.connectionsArray.GetIdx("c1@127.0.0.1"));

            Assert.Equal(8000, cap.Samples("call1.wav").Count(s => s == NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(0x80)));
        }

        [Fact]
        public void ACancelledCallEndsWithoutARecording() {
            // An offer of video only is tracked all the same.
            cap.net.Send(5062, 5060, Loopback.Sip("INVITE sip:201@127.0.0.1 SIP/2.0", "c2@127.0.0.1", Alice, "<sip:201@127.0.0.1>", "1 INVITE",
                Loopback.Sdp(41000).Replace("audio", "video")));
            cap.net.Send(5060, 5062, Loopback.Sip("SIP/2.0 180 Ringing", "c2@127.0.0.1", Alice, "<sip:201@127.0.0.1>;tag=b2", "1 INVITE"));
            cap.net.Send(5062, 5060, Loopback.Sip("CANCEL sip:201@127.0.0.1 SIP/2.0", "c2@127.0.0.1", Alice, "<sip:201@127.0.0.1>", "1 CANCEL"));
            object[] idle = cap.Wait("CallIdle")[0];
            Assert.Equal(-1, idle[12]);
            Thread.Sleep(200);
            Assert.Empty(cap.All("CallConnected"));
            Assert.Empty(cap.All("StartRecord"));
            Assert.False(File.Exists(Path.Combine(cap.dir, "call1.wav")));
            // The slot is cleared once, even with no recording.
            Assert.Equal(1, cap.All("ArrayItemCleared").Count);
        }

        [Fact]
        public void ACallerOnTheBlackListIsNotRecorded() {
            Lists("101\n", "");
            Invite("c3@127.0.0.1", Alice, 41000);
            Invite("c4@127.0.0.1", "<sip:102@127.0.0.1>;tag=c1", 41010);
            // Waits for c4's offer, then gives c3 time to show up if it were going to.
            cap.Wait("CallOffered");
            Thread.Sleep(200);
            Assert.Equal(new object[] { "c4@127.0.0.1" }, cap.All("CallOffered").Select(o => o[7]));
            Assert.False(VoipRecLib.sipConnections.ContainsKey("c3@127.0.0.1"));
        }

        [Fact]
        public void TheListsJudgeATestRequestAndAreReloaded() {
            Lists("101\n103\n", "");
            FilterResult r = SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("103", "201"));
            // FoundSipUser names the listed user that decided.
            Assert.Equal((false, "103", FilterLists.BL), (r.IsRequired, r.FoundSipUser, r.InList));
            Assert.True(SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("102", "201")).IsRequired);

            // With a white list only calls of listed users are recorded; edits count after a reload.
            File.WriteAllText(wl, "202\n");
            // Until the reload the old, empty white list still applies.
            Assert.True(SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("102", "201")).IsRequired);
            SipFilters.ReloadLists();
            Assert.Equal("202", SipFilters.GetListAsString(FilterLists.WL));
            r = SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("102", "201"));
            Assert.Equal((false, FilterLists.WL), (r.IsRequired, r.InList));
            r = SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("102", "202"));
            Assert.Equal((true, "202", FilterLists.WL), (r.IsRequired, r.FoundSipUser, r.InList));
            // The black list wins over the white list.
            r = SipFilters.IsRecordRequired(SipRequestMaker.MakeTestRequest("101", "202"));
            Assert.Equal((false, "101", FilterLists.BL), (r.IsRequired, r.FoundSipUser, r.InList));
        }
    }
}
