/*
 * Gives lowercase event names fixed integer codes, from undefined=0 up to varset=170, and
 * separately lists license states numbered 0 to 5. Both enums start at zero, so an unset field of
 * either type reads as undefined or notActivated. Every code is written out, so a member's integer
 * does not depend on where it sits in the list, and casting to or from int is stable as long as no
 * number is edited.
 */
using System.Linq;
using System.Windows.Forms;

namespace BradaTro.Settings
{
    /// <summary>
    /// Values from asterisk v13, 2015-04-21 09:41:19
    /// </summary>
    public enum EventType 
    {/// <summary>
        /// Nothing specified
        /// </summary>
        undefined = 0,
        /// <summary>
        /// Agent called
        /// </summary>
        agentcalled = 1,
        /// <summary>
        /// Codes run without gaps from 2 here to 170 at varset, one per line, so inserting a new
        /// name in the middle would force renumbering of every later member or create a duplicate
        /// value.
        /// </summary>
        agentcomplete = 2,
        agentconnect = 3,
        agentdump = 4,
        agentlogin = 5,
        agentlogoff = 6,
        agentringnoanswer = 7,
        agents = 8,
        agentscomplete = 9,
        agiexecend = 10,
        agiexecstart = 11,
        alarm = 12,
        alarmclear = 13,
        /// <summary>
        /// All names are lowercase, so turning text into an EventType with Enum.Parse needs
        /// ignoreCase or already lowercased text, and for aoc_d and its neighbours the text must
        /// also contain the underscore.
        /// </summary>
        aoc_d = 14,
        aoc_e = 15,
        aoc_s = 16,
        aordetail = 17,
        asyncagiend = 18,
        asyncagiexec = 19,
        asyncagistart = 20,
        attendedtransfer = 21,
        authdetail = 22,
        authmethodnotallowed = 23,
        /// <summary>
        /// The list is mostly alphabetical, but bridge=24 comes before blindtransfer=25; each
        /// member's value comes from its number, not from its spelling order.
        /// </summary>
        bridge = 24,
        blindtransfer = 25,
        bridgecreate = 26,
        bridgedestroy = 27,
        bridgeenter = 28,
        bridgeinfochannel = 29,
        bridgeinfocomplete = 30,
        bridgeleave = 31,
        bridgemerge = 32,
        bridgevideosourceupdate = 33,
        cdr = 34,
        cel = 35,
        challengeresponsefailed = 36,
        challengesent = 37,
        /// <summary>
        /// channeltalkingstart and channeltalkingstop take 38 and 39, ahead of channelreload=40, so
        /// sorting these names would not reproduce their codes.
        /// </summary>
        channeltalkingstart = 38,
        channeltalkingstop = 39,
        channelreload = 40,
        channelupdate = 41,
        chanspystart = 42,
        chanspystop = 43,
        confbridgeend = 44,
        confbridgejoin = 45,
        confbridgeleave = 46,
        confbridgemute = 47,
        confbridgerecord = 48,
        confbridgestart = 49,
        confbridgestoprecord = 50,
        confbridgetalking = 51,
        confbridgeunmute = 52,
        contactstatus = 53,
        contactstatusdetail = 54,
        coreshowchannel = 55,
        coreshowchannelscomplete = 56,
        dahdichannel = 57,
        devicestatechange = 58,
        devicestatelistcomplete = 59,
        dial = 60,
        dialbegin = 61,
        dialend = 62,
        dndstate = 63,
        dtmf = 64,
        dtmfbegin = 65,
        dtmfend = 66,
        endpointdetail = 67,
        endpointdetailcomplete = 68,
        endpointlist = 69,
        endpointlistcomplete = 70,
        extensionstatelistcomplete = 71,
        extensionstatus = 72,
        failedacl = 73,
        faxsession = 74,
        faxsessionscomplete = 75,
        faxsessionsentry = 76,
        faxstats = 77,
        faxstatus = 78,
        fullybooted = 79,
        hangup = 80,
        hanguphandlerpop = 81,
        hanguphandlerpush = 82,
        hanguphandlerrun = 83,
        hanguprequest = 84,
        hold = 85,
        /// <summary>
        /// jitterbufstats=86 also comes before identifydetail=87, out of alphabetical order.
        /// </summary>
        jitterbufstats = 86,
        identifydetail = 87,
        invalidaccountid = 88,
        invalidpassword = 89,
        invalidtransport = 90,
        loadaveragelimit = 91,
        localbridge = 92,
        localoptimizationbegin = 93,
        localoptimizationend = 94,
        logchannel = 95,
        masquerade = 96,
        mcid = 97,
        meetmeend = 98,
        meetmejoin = 99,
        meetmeleave = 100,
        meetmemute = 101,
        meetmetalking = 102,
        meetmetalkrequest = 103,
        memorylimit = 104,
        messagewaiting = 105,
        minivoicemail = 106,
        mixmonitorstart = 107,
        mixmonitorstop = 108,
        monitorstart = 109,
        monitorstop = 110,
        musiconhold = 111,
        musiconholdstart = 112,
        musiconholdstop = 113,
        mwiget = 114,
        mwigetcomplete = 115,
        newaccountcode = 116,
        newcallerid = 117,
        newchannel = 118,
        newconnectedline = 119,
        newexten = 120,
        newstate = 121,
        originateresponse = 122,
        parkedcall = 123,
        parkedcallgiveup = 124,
        parkedcallswap = 125,
        parkedcalltimeout = 126,
        peerstatus = 127,
        /// <summary>
        /// pickup=128 is unrelated to DivertTypes.pickUP=70, so converting between the two enums
        /// through their integers would give the wrong member.
        /// </summary>
        pickup = 128,
        presencestatechange = 129,
        presencestatelistcomplete = 130,
        presencestatus = 131,
        queuecallerabandon = 132,
        queuecallerjoin = 133,
        queuecallerleave = 134,
        queuememberadded = 135,
        queuememberpause = 136,
        queuememberpenalty = 137,
        queuememberremoved = 138,
        queuememberringinuse = 139,
        queuememberstatus = 140,
        queueparams = 141,
        /// <summary>
        /// queuemember=142 comes after queueparams=141 rather than next to the other queuemember
        /// names.
        /// </summary>
        queuemember = 142,
        queuestatuscomplete = 143,
        receivefax = 144,
        registry = 145,
        reload = 146,
        rename = 147,
        requestbadformat = 148,
        requestnotallowed = 149,
        requestnotsupported = 150,
        rtcpreceived = 151,
        rtcpsent = 152,
        sendfax = 153,
        sessionlimit = 154,
        sessiontimeout = 155,
        shutdown = 156,
        sipqualifypeerdone = 157,
        softhanguprequest = 158,
        spanalarm = 159,
        spanalarmclear = 160,
        status = 161,
        statuscomplete = 162,
        successfulauth = 163,
        transfer = 164,
        transportdetail = 165,
        unexpectedaddress = 166,
        unhold = 167,
        unparkedcall = 168,
        userevent = 169,
        /// <summary>
        /// varset=170 is the highest code, so an integer above 170 cast to EventType matches no
        /// named member; Enum.IsDefined detects that.
        /// </summary>
        varset = 170


    }

    /// <summary>
    /// License states with explicit codes 0 through 5; default(LicStates) is notActivated because
    /// enum fields start at zero.
    /// </summary>
    public enum LicStates
    {
        notActivated = 0,
        usb = 1,
        /// <summary>
        /// The trial members take 3, 4 and 5 in order, after unlimited=2.
        /// </summary>
        unlimited = 2, trial14 = 3, trial30=4,trial60=5
    }
}
