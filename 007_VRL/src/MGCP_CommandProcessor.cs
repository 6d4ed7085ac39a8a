/*
 * Interprets MGCP commands captured from UDP traffic to follow the call state of each phone
 * endpoint and to raise the recorder's call events. ProcessCommand routes each command by verb.
 * NTFY events from the phone (keys, hook, speaker) and RQNT signals sent to it (display text,
 * ringing, tones, phone control) create and advance entries in the static
 * VoipRecLib.mgcpConnections, which is keyed by endpoint name, while VoipRecLib.endPointStates
 * keeps a device mode string for each endpoint that the key handlers check first. Key and ring
 * handlers write marker strings such as rdl, jrnl and las into dialed or caller, and text decoded
 * from lcdp and las signals later replaces them. A connection must already exist when CRCX
 * arrives: CRCX then assigns the channel, IPs, RTP endpoints and file names and raises
 * CallOffered, MDCX records the mode and media, and DLCX only flags the connection for teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PacketDotNet;
using System.Net;
using VRL.MGCP;
using VRL.MGCP.MGCP_Parameters;
using VRL.Utilities;
using KeysStatesTones = VRL.MGCP.MGCP_Parameters.KeysStatesTones;
using BradaTro.TCP.TcpConsole;
using System.Timers;

namespace VRL
{
    /// <summary>
    /// This class describes the process of the commands received from CUCM.
    /// </summary>
    class MGCP_CommandProcessor
    {
        /// <summary>
        /// Reassigned on every ProcessCommand call, so it always refers to the library instance
        /// passed with the most recent command. The handlers below reach the shared dictionaries
        /// and events through static members of VoipRecLib, not through this field.
        /// </summary>
        private static VoipRecLib vrl;
        /// <summary>
        /// Static builder shared across calls and across endpoints. The lcdp decode in RQNT and the
        /// CO-key branch replace it, and the pickup-tone branches pass its current text to
        /// LcdpParameter. That text is therefore whatever display string was decoded last, or an
        /// empty string when nothing has been decoded yet. The las decode in RQNT and GetCaller use
        /// locals of the same name and leave this field untouched.
        /// </summary>
        private static StringBuilder sb;
        /// <summary>
        /// Dispatches an MGCP command to its handler.
        /// </summary>
        /// <param name="_vrl"></param>
        /// <param name="command"></param>
        /// <param name="udpPacket"></param>
        public static void ProcessCommand(VoipRecLib _vrl, MGCP_Command command, UdpPacket udpPacket)
        {
            // Stored before any dispatch so that every handler invoked for this command runs with
            // the current instance in place.
            vrl = _vrl;

            // The first switch covers the verbs that arrive from the phone side. RSIP is matched
            // but has no handler, so a restart notice is recognised and produces no state change.
            if (command.mgcpVerb == "NTFY" || command.mgcpVerb == "RSIP" || command.mgcpVerb == "DLCX")
            {
                switch (command.mgcpVerb)
                {
                    case "NTFY":
                        // NTFY carries the observed key and hook events and drives connection
                        // creation for calls the phone starts itself.
                        NTFY(command, udpPacket);
                        break;
                    case "RSIP":
                        break;
                    case "DLCX":
                        // DLCX never removes anything itself; it only marks an existing MGCP
                        // connection as finished.
                        DLCX(command, udpPacket);
                        break;
                }
            }

            // The second switch covers the verbs sent towards the phone. A verb matched by neither
            // switch has no effect at all.
            switch (command.mgcpVerb)
            {
                case "RQNT":
                    // RQNT carries display text, ringing, tones and phone-control signals, which
                    // move connections between ringing, originated, pickup and cancelled states.
                    RQNT(command, udpPacket);
                    break;
                case "CRCX":
                    // CRCX only acts on a connection that one of the NTFY or RQNT paths has
                    // already created for this endpoint.
                    CRCX(command, udpPacket);
                    break;
                case "MDCX":
                    // MDCX updates the connection mode and RTP endpoint of a connection that
                    // already exists.
                    MDCX(command, udpPacket);
                    break;
                case "DLCX":
                    DLCX(command, udpPacket);
                    break;
            }
        }



        /// <summary>
        /// Process MGCP NTFY Command depends on RQNT pakcet before.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacket">UdpPacket object.</param>
        private static void NTFY(MGCP_Command command, UdpPacket udpPacket)
        {
            // Only the first parameter named O (the MGCP ObservedEvents line) is examined. The
            // break after the inner loop also leaves the outer loop, so any later parameters of
            // the notification are never read.
            foreach (MGCP_Parameter par in command.messParameterList)
            {
                if (par.paramName == "O")
                {
                    // Each observed event is tested against the patterns in the order written, and
                    // the first match handles it and stops the scan, so later events in the same
                    // notification are ignored. The order matters: fk0a01 and fk0a05 are tested
                    // before the wider fk0a, so those two never reach ButtonPressedFK0A, and every
                    // key family is tested before the fk0200 and fk0100 hook values.
                    foreach (SignalRequestParameter parValue in par.paramValueList)
                    {
                        // A value starting with line( marks a journal entry selection.
                        // SetUpConnection creates an outgoing connection for it, with the jrnl
                        // marker in dialed, which LasParameter later replaces with the decoded
                        // number.
                        if (parValue.paramValue.StartsWith("line("))
                        {
                            TcpConsole.WriteLine("Journal item selected!");
                            // Journal selection on an endpoint that already has a connection
                            // leaves that connection as it is.
                            SetUpConnection(udpPacket, PhoneState.journalItemSelected, command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0a01"))
                        {
                            TcpConsole.WriteLine("SpeakerPhone Button pressed");
                            // The speaker key is routed through the spBtnPressed case of
                            // SetUpConnection, which either creates a speaker-only connection or
                            // toggles the speaker part of the phone state.
                            SetUpConnection(udpPacket, PhoneState.spBtnPressed, command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0a05")) //intercom
                        {
                            TcpConsole.WriteLine("Intercom Button pressed");
                            // The intercom key creates nothing. CheckRecall only flags an existing
                            // connection, so that the next pctl(00) signal in RQNT consumes the
                            // flag instead of cancelling the connection.
                            CheckRecall(udpPacket, PhoneState.spBtnPressed, command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk07")) //digits from 0 to 9, #, *
                        {
                            // The key code is the last two characters of the value, so a value
                            // ending in 37 passes 37. The Contains check guarantees at least four
                            // characters, so Remove(0, Length - 2) never receives a negative
                            // count.
                            TcpConsole.WriteLine("Digit Button pressed: " + parValue.paramValue.Remove(0, parValue.paramValue.Length - 2));
                            DigitDetected(udpPacket, PhoneState.digit, parValue.paramValue.Remove(0, parValue.paramValue.Length - 2), command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0b"))
                        {
                            TcpConsole.WriteLine("Button pressed: " + parValue.paramValue.Remove(0, parValue.paramValue.Length - 2));
                            // Same two-character code extraction. ButtonPressedFK0B acts on codes
                            // 00, 01, 02, 04, 05, 06, 07, 08 and 0a and ignores any other.
                            ButtonPressedFK0B(udpPacket, PhoneState.button, parValue.paramValue.Remove(0, parValue.paramValue.Length - 2), command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0a"))
                        {
                            TcpConsole.WriteLine("Button pressed: " + parValue.paramValue.Remove(0, parValue.paramValue.Length - 2));
                            // Only fk0a values that were not fk0a01 or fk0a05 reach here, because
                            // those two are caught by the earlier branches.
                            ButtonPressedFK0A(udpPacket, PhoneState.button, parValue.paramValue.Remove(0, parValue.paramValue.Length - 2), command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0d"))
                        {
                            // In MenuButtonPressed only code 02 has an effect: it drops a
                            // connection still in the initiated state.
                            TcpConsole.WriteLine("Menu Button pressed: " + parValue.paramValue.Remove(0, parValue.paramValue.Length - 2));
                            MenuButtonPressed(udpPacket, PhoneState.button, parValue.paramValue.Remove(0, parValue.paramValue.Length - 2), command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0c"))
                        {
                            //Open a CO-Key
                            TcpConsole.WriteLine("CO Key pressed: " + parValue.paramValue.Remove(0, parValue.paramValue.Length - 2));
                            // CO_KeyPressed reads the endpoint's device mode to decide whether the
                            // key answers a ringing call or starts an outgoing one.
                            CO_KeyPressed(udpPacket, PhoneState.button, parValue.paramValue.Remove(0, parValue.paramValue.Length - 2), command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0200")) //going off hook
                        {
                            TcpConsole.WriteLine("Going off hook");
                            // Off hook either creates an initiated connection, drops one that was
                            // already off hook in the initiated state, or turns a ringing
                            // connection into connectStarted, depending on what SetUpConnection
                            // finds.
                            SetUpConnection(udpPacket, PhoneState.offHook, command);
                            break;
                        }
                        else if (parValue.paramValue.Contains("fk0100")) //going on hook
                        {
                            TcpConsole.WriteLine("Going on hook");
                            // On hook removes a connection only in the initiated, originated or
                            // unavalable states, and only when the handset alone was active.
                            // Connections in the connected and connectStarted states are left
                            // untouched.
                            SetUpConnection(udpPacket, PhoneState.onHook, command);
                            break;
                        }
                    }
                    break;
                }
            }
        }



        /// <summary>
        /// Process MGCP RQNT Command depends on RQNT pakcet before.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacket">UdpPacket object.</param>
        private static void RQNT(MGCP_Command command, UdpPacket udpPacket)
        {
            // Only the first parameter named S (the MGCP SignalRequests line) is examined. The
            // break at the end of the inner loop ends the outer loop as well.
            foreach (MGCP_Parameter par in command.messParameterList)
            {
                if (par.paramName == "S")
                {
                    // The pgmm, lcdp and las checks are independent ifs, so one value can trigger
                    // more than one of them. The checks from ring( onward form a single else-if
                    // chain, and most branches in it break, which stops the scan of the remaining
                    // signal values. Handlers that need other values, such as
                    // SetUpAlertingConnection and PostCRCX, receive the whole list so that they
                    // can search it themselves.
                    foreach (SignalRequestParameter parValue in par.paramValueList)
                    {
                        
                        // pgmm(01) sets a mode in which DigitDetected ignores digits and the
                        // button and CO-key handlers return early. An initiated connection, which
                        // would only hold partial dialing, is dropped here.
                        if (parValue.paramValue.Contains("pgmm(01)")) //menu button
                        {
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                // The mode is set only for endpoints already present in
                                // endPointStates; unknown endpoints are not added.
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "pgmm(01)";
                            }

                            // This is a return, not a continue. When no connection exists, the
                            // rest of this RQNT is not processed, including any ring or tone
                            // signals that follow this value.
                            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
                            MgcpConnection conn = VoipRecLib.mgcpConnections[command.endPoint];
                            if (conn.connectionState == ConnectionState.initiated)
                                VoipRecLib.mgcpConnections.Remove(command.endPoint);
                        }

                        if(parValue.paramValue.Contains("pgmm(00)"))
                        {
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                // pgmm(00) resets the mode to idle, which lets DigitDetected track
                                // digits again.
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "idle";
                            }
                        }

                        if (parValue.paramValue.StartsWith("lcdp("))
                        {
                            if (VoipRecLib.logLevel > 5)
                            {
                                // Raw display values are written to the parameter log only above
                                // log level 5.
                                MgcpParametersLogger.WriteLog(parValue.paramValue, command.endPoint);
                            }

                            // Values starting with lcdp(21 are logged but never decoded or
                            // applied.
                            if (!parValue.paramValue.StartsWith("lcdp(21"))
                            {
                                try
                                {
                                    // Substring keeps the text from the opening parenthesis up to,
                                    // but not including, the first closing one. Remove(0, 7) then
                                    // drops the parenthesis and the next six characters, leaving
                                    // two hex digits of character count followed by the hex
                                    // payload. A missing parenthesis or text that is too short
                                    // throws, and the catch below only logs it.
                                    string length = parValue.paramValue.Substring(parValue.paramValue.IndexOf('('), parValue.paramValue.IndexOf(')') - parValue.paramValue.IndexOf('(')).Remove(0, 7);
                                    // The count comes from the two hex digits: 1A gives 16*1 + 10
                                    // = 26 characters and 05 gives 5. A non-hex digit makes
                                    // int.Parse throw into the catch.
                                    int ll = 16 * int.Parse(length[0].ToString(), System.Globalization.NumberStyles.HexNumber) + int.Parse(length[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                                    string str = length.Remove(0, 2);
                                    // The decoded text is prefixed with lcdp, which LcdpParameter
                                    // strips with Remove(0, 4). Assigning a new builder here also
                                    // replaces the shared field that the pickup-tone branches
                                    // read.
                                    sb = new StringBuilder("lcdp"); // start with the known parts of the string

                                    // Two hex digits make one character, and the loop stops at the
                                    // count or at the end of the payload, whichever comes first.
                                    // With count 3 and payload 414243, x takes 0, 2 and 4, each
                                    // below 2*3-1 = 5. With count 3 and only four hex digits it
                                    // stops after two characters. A trailing odd digit is ignored.
                                    for (int x = 0; x < ((2 * ll) - 1) && x + 1 < str.Length; x += 2)
                                    {
                                        string s = str.Substring(x, 2);
                                        uint h = Convert.ToUInt32(s, 16);
                                        // LanguageParser maps each byte value to a character. The
                                        // CO-key branch further down converts with Convert.ToChar
                                        // instead.
                                        char c = LanguageParser.ParseChar(h);

                                        sb.Append(c);
                                    }

                                    // Both the decoded text and the raw value are passed on,
                                    // because several branches of LcdpParameter parse the raw
                                    // value with MgcpParametersLogger.ParseLCDP on their own.
                                    LcdpParameter(sb.ToString(), command, parValue.paramValue);
                                }
                                catch (Exception ex)
                                {
                                    // A decode failure is only written to the console, and the
                                    // loop goes on with the rest of this value's checks and the
                                    // next signal value.
                                    TcpConsole.WriteLine(ex.Message + "\n" + ex.StackTrace);
                                }
                            }
                        }
                        // Second display-style signal. Its count follows the parenthesis plus ten
                        // characters, hence Remove(0, 11). The decoded text has no prefix and goes
                        // to LasParameter, which stores it as the dialed number.
                        if (parValue.paramValue.Contains("las("))
                        {

                            if (VoipRecLib.logLevel > 5)
                            {
                                MgcpParametersLogger.WriteLog(parValue.paramValue, command.endPoint);
                            }

                            try
                            {
                                // Same layout as the lcdp decode: parenthesis, then ten
                                // characters, then two hex digits of count, then payload.
                                string length = parValue.paramValue.Substring(parValue.paramValue.IndexOf('('), parValue.paramValue.IndexOf(')') - parValue.paramValue.IndexOf('(')).Remove(0, 11);
                                int ll = 16 * int.Parse(length[0].ToString(), System.Globalization.NumberStyles.HexNumber) + int.Parse(length[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                                string str = length.Remove(0, 2);
                                // A local builder that hides the static sb field, so this decode
                                // never changes the text that the pickup-tone branches later pass
                                // on.
                                StringBuilder sb = new StringBuilder();

                                for (int x = 0; x < ((2 * ll) - 1) && x + 1 < str.Length; x += 2)
                                {
                                    string par3 = str.Substring(x, 2);
                                    uint h = Convert.ToUInt32(par3, 16);
                                    char c = LanguageParser.ParseChar(h);

                                    sb.Append(c);
                                }

                                // LasParameter indexes mgcpConnections directly, so this path
                                // expects a connection for the endpoint to exist already.
                                LasParameter(sb.ToString(), command);
                            }
                            catch (Exception ex)
                            {
                                TcpConsole.WriteLine(ex.Message + "\n" + ex.StackTrace);
                            }
                        }
                        // Ringing signals. Each ring pattern is accepted with either six or eight
                        // digits inside the parentheses; 000200 leads to the ringOnExt path, while
                        // 000100 and 000C00 lead to the ringOnCo path.
                        if (parValue.paramValue.Contains("ring(000200)") || 
                            parValue.paramValue.Contains("ring(00020000)")) //ringing 
                        {
                            TcpConsole.WriteLine("Phone is ringing on(from ext)");
                            // The whole signal list is handed over so that GetCaller can find the
                            // display value wherever it sits in the list, even after this ring
                            // value.
                            SetUpAlertingConnection(udpPacket, PhoneState.ringOnExt, command, par.paramValueList);
                            break;
                        }
                        else if (parValue.paramValue.Contains("ring(000100)") || 
                            parValue.paramValue.Contains("ring(00010000)")) 
                        {
                            // responseAck is only used for logging here.
                            TcpConsole.WriteLine("Phone is ringing on(from co) K:" + command.responseAck.paramValue + " for " + command.endPoint);
                            SetUpAlertingConnection(udpPacket, PhoneState.ringOnCo, command, par.paramValueList);
                            break;
                        }
                        else if (parValue.paramValue.Contains("ring(000C00)")) //auto answer mode
                        {
                            TcpConsole.WriteLine("Phone is ringing in Auto Answer Mode.");
                            // Auto-answer ringing is tracked exactly like a CO ring.
                            SetUpAlertingConnection(udpPacket, PhoneState.ringOnCo, command, par.paramValueList);
                            break;
                        }
                        else if (parValue.paramValue.Contains("ring(000000)") || 
                            parValue.paramValue.Contains("ring(00000000)" )) //ringing stop
                        {
                            // A ring stop alone does not decide the outcome. The other values of
                            // the same list are searched for an exact ks(0e00,...) value, which
                            // chooses between ending the ringing and continuing it as CO or
                            // extension ringing. Without such a value nothing happens, and the
                            // scan still stops at the break below.
                            foreach (SignalRequestParameter parValue2 in par.paramValueList)
                            {
                                if (parValue2.paramValue == "ks(0e00,off)")
                                {
                                    TcpConsole.WriteLine("Phone is ringing off for " + command.endPoint);
                                    // No list is passed for ring-off, because RingOff works from
                                    // the existing connection's state only.
                                    SetUpAlertingConnection(udpPacket, PhoneState.ringOff, command, null);
                                    break;
                                }
                                else if (parValue2.paramValue == "ks(0e00,r24i)")
                                {
                                    TcpConsole.WriteLine("Phone is ringing on(CO) for " + command.endPoint);
                                    SetUpAlertingConnection(udpPacket, PhoneState.ringOnCo, command, par.paramValueList);
                                    break;
                                }
                                else if (parValue2.paramValue == "ks(0e00,g24i)")
                                {
                                    TcpConsole.WriteLine("Phone is ringing on(EXT) for " + command.endPoint);
                                    SetUpAlertingConnection(udpPacket, PhoneState.ringOnExt, command, par.paramValueList);
                                    break;
                                }
                            }

                            break;
                        }
                        else if (parValue.paramValue.StartsWith("ks(0c") && parValue.paramValue.Contains("r24i"))
                        {
                            //CoKey pressed on with this line number
                        }
                        else if (parValue.paramValue.StartsWith("ks(0e00") && parValue.paramValue.Contains("r24i"))
                        {
                            // ks(0e00 with r24i sets device_ringing_on, the mode that
                            // CO_KeyPressed reads to treat a CO key press as answering a call
                            // rather than starting one.
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "device_ringing_on";
                            }
                        }
                        else if (parValue.paramValue.StartsWith("ks(0e00") && parValue.paramValue.Contains("off"))
                        {
                            // ks(0e00 with off returns the endpoint mode to idle.
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "idle";
                            }
                        }
                        else if (parValue.paramValue.Contains("tone(A4,0,0,1,#03)")) //tone - confirm request
                        {
                            // The confirm tone moves an initiated connection to originated with an
                            // outgoing direction. Unlike the #00 variant, this branch does not
                            // break, so later signal values are still examined.
                            TcpConsole.WriteLine("Call originated 1");
                            UpdateOriginatedConnection(udpPacket, command);
                        }
                        else if (parValue.paramValue.Contains("tone(A4,0,0,1,#00)"))
                        {
                            // The #00 variant, and the 82 double tone below, make the same
                            // transition but end the scan.
                            TcpConsole.WriteLine("Call originated 2");
                            UpdateOriginatedConnection(udpPacket, command);

                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(82,0,1,1,#03)"))
                        {
                            TcpConsole.WriteLine("\r\nDouble tone request detected. Call changed to originated state.");
                            UpdateOriginatedConnection(udpPacket, command);

                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(83,0,0,0,#03)"))
                        {
                            // Pickup tone. An initiated connection becomes a pickup with an
                            // incoming direction and IsPickedUp set. LcdpParameter then receives
                            // the shared sb text, which is empty if nothing has been decoded yet,
                            // with the raw tone value as tParam. For a pickup connection,
                            // LcdpParameter reads the caller from the command's own lcdp(2 values
                            // rather than from these arguments.
                            TcpConsole.WriteLine("Call picked up 1 TRANSACTION ID: " + command.transactionID);
                            UpdatePickUpConnection(udpPacket, command);
                            LcdpParameter(sb == null ? string.Empty : sb.ToString(), command, parValue.paramValue);

                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(83,0,0,0,#00)"))
                        {
                            // The #00 pickup tone is handled the same way as the #03 one above.
                            TcpConsole.WriteLine("Call picked up 2" + "TRANSACTION ID: " + command.transactionID);
                            UpdatePickUpConnection(udpPacket, command);
                            LcdpParameter(sb == null ? string.Empty : sb.ToString(), command, parValue.paramValue);

                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(A2,0,0,1,#03)")) //unavailable
                        {
                            // Unavailable tones. The four patterns differ only in the digits
                            // inside tone(...) and are all handled alike. CancelConnectionSetup
                            // marks an initiated connection unavalable and removes it if it was
                            // CTI-initiated.
                            TcpConsole.WriteLine("Unavailable 1");
                            CancelConnectionSetup(udpPacket, command, ConnectionState.unavalable);
                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(A2,0,0,1,#00)")) //unavailable 2
                        {
                            TcpConsole.WriteLine("Unavailable 2");
                            CancelConnectionSetup(udpPacket, command, ConnectionState.unavalable);
                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(A2,0,0,0,#00)"))
                        {
                            TcpConsole.WriteLine("Unavailable. No connection  2");
                            CancelConnectionSetup(udpPacket, command, ConnectionState.unavalable);
                            break;

                        }

                        else if (parValue.paramValue.Contains("tone(A2,0,0,0,#03)"))
                        {
                            TcpConsole.WriteLine("Unavailable. No connection 1");
                            CancelConnectionSetup(udpPacket, command, ConnectionState.unavalable);
                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(A0,0,0,1,#00)"))
                        {
                            // Busy tones only set the endpoint mode. CO_KeyPressed later uses
                            // destination_busy to turn the existing connection into an incoming
                            // call answered by CO key.
                            TcpConsole.WriteLine("Destination busy 1");
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "destination_busy";
                            }
                            break;
                        }
                        else if (parValue.paramValue.Contains("tone(A0,0,0,1,#03)"))
                        {
                            TcpConsole.WriteLine("Destination busy 2");
                            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                            {
                                VoipRecLib.endPointStates[command.endPoint].deviceMode = "destination_busy";
                            }
                            break;
                        }
                        else if (parValue.paramValue.Contains("pctl")) //phone control
                        {
                            // Phone-control values are echoed between lines of stars on the
                            // console before they are handled.
                            TcpConsole.WriteLine("******************\r\n" + parValue.paramValue + "\r\n******************");

                            // pctl(00) returns the endpoint mode to idle. If the intercom key was
                            // the last key recorded by CheckRecall, the flag is consumed and the
                            // connection is kept this once. Otherwise CancelConnectionSetup runs
                            // with idle, which removes an unavalable connection or a CTI-initiated
                            // one in the initiated or originated state.
                            if (parValue.paramValue.Contains("pctl(00)"))
                            {
                                if (VoipRecLib.endPointStates.ContainsKey(command.endPoint))
                                {
                                    VoipRecLib.endPointStates[command.endPoint].deviceMode = "idle";
                                }

                                if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                                {
                                    if (VoipRecLib.mgcpConnections[command.endPoint].PressedKeys.LastKeyPressed == KeysStatesTones.Keys.fk0a05)
                                    {
                                        TcpConsole.WriteLine("pctl(00) exists in parameters. But Intercom was pressed before. K:" + command.responseAck.paramValue);
                                        // Resetting to none means that a second pctl(00) without a
                                        // new intercom press does cancel the connection.
                                        VoipRecLib.mgcpConnections[command.endPoint].PressedKeys.LastKeyPressed = KeysStatesTones.Keys.none;
                                    }
                                    else
                                    {
                                        TcpConsole.WriteLine("Check has to go to idle K:" + command.responseAck.paramValue);
                                        CancelConnectionSetup(udpPacket, command, ConnectionState.idle);
                                    }
                                }
                            }
                            else if (parValue.paramValue.Contains("pctl(03)"))
                            {
                                // pctl(03) creates a CTI-initiated outgoing connection when the
                                // endpoint has none, and only logs when it already has one.
                                SetupCTI_InitiatedCall(udpPacket, command, ConnectionState.idle);
                            }
                            break;
                        }
                        else if (parValue.paramValue.Contains("cctl"))
                        {
                            // cctl(00) triggers PostCRCX, which refreshes the caller and callee
                            // from the display text and fires a delayed call-updated event. There
                            // is no break, so later values are still checked.
                            if (parValue.paramValue.Contains("cctl(00)"))
                            {
                                PostCRCX(command, udpPacket, par.paramValueList);
                            }
                        }
                        else if (parValue.paramValue.Contains("ks(0a01,ron)"))
                        {
                           
                            // The speaker lamp signals are only logged, and they end the scan.
                            TcpConsole.WriteLine("SpeakerPhone Button pressed Going OffHook");
                            break;
                        }
                        else if (parValue.paramValue.Contains("ks(0a01,off)"))
                        {
                            TcpConsole.WriteLine("SpeakerPhone Button pressed Going OnHook");
                            break;
                        }
                        else if (parValue.paramValue.Contains("ks(0c") && parValue.paramValue.Contains(",gon"))
                        {
                            // CO key lit for an incoming call. The same signal list is searched
                            // for display values, and each one is decoded and applied at once.
                            // This branch has no try, so a malformed length or hex digit here
                            // raises an exception out of RQNT and ProcessCommand.
                            TcpConsole.WriteLine("CO Key pressed for incoming call on " + command.endPoint?.Remove(0, 3));
                            //we need to get dispay (calller name and phone) from tne parameter lcdp if exists
                           TcpConsole.WriteLine("CO Key pressed: " + parValue.paramValue.Split(',')[0].Remove(0, parValue.paramValue.Split(',')[0].Length - 2));
                            foreach (SignalRequestParameter parValue2 in par.paramValueList)
                            {
                                // "lcdp(" + "2" is just the text lcdp(2, so only display values
                                // whose text continues with 2 after the parenthesis are used.
                                if(parValue2.paramValue.Contains("lcdp("+ "2"))
                                {
                                    if (VoipRecLib.logLevel > 5)
                                    {
                                        MgcpParametersLogger.WriteLog(parValue2.paramValue, command.endPoint);
                                    }


                                    // Same layout as the lcdp decode above: parenthesis plus six
                                    // characters, two hex digits of count, then the payload.
                                    var len1 = parValue2.paramValue.Substring(parValue2.paramValue.IndexOf('('), parValue2.paramValue.IndexOf(')') - parValue2.paramValue.IndexOf('(')).Remove(0, 7);
                                    var l1 = 16 * int.Parse(len1[0].ToString(), System.Globalization.NumberStyles.HexNumber) + int.Parse(len1[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                                    var hexPayload = len1.Remove(0, 2);

                                    // This replaces the shared field with lcdp-prefixed text,
                                    // which any later pickup-tone branch will pass on, even one in
                                    // a later RQNT.
                                    sb = new StringBuilder("lcdp"); // start with the known parts of the string

                                    for (var x = 0; x < ((2 * l1) - 1) && x + 1 < hexPayload.Length; x += 2)
                                    {
                                        var s1 = hexPayload.Substring(x, 2);
                                        var h1 = Convert.ToUInt32(s1, 16);
                                        // Convert.ToChar turns the numeric value into the
                                        // character with that code, without going through
                                        // LanguageParser.
                                        var c = Convert.ToChar(h1); // convert from int back to printable character

                                        sb.Append(c); // update the output
                                    }

                                    LcdpParameter(sb.ToString(), command, parValue2.paramValue);
                                   
                                }
                                // A las value decodes after the parenthesis plus ten characters,
                                // and its unprefixed text sets the dialed number through
                                // LasParameter. The assignment to sb below also replaces the
                                // shared field, this time with text that has no lcdp prefix.
                                if(parValue2.paramValue.StartsWith("las"))
                                {

                                    if (VoipRecLib.logLevel > 5)
                                    {
                                        MgcpParametersLogger.WriteLog(parValue2.paramValue, command.endPoint);
                                    }


                                    var len2 = parValue2.paramValue.Substring(parValue2.paramValue.IndexOf('('), parValue2.paramValue.IndexOf(')') - parValue2.paramValue.IndexOf('(')).Remove(0, 11);
                                    var l2 = 16 * int.Parse(len2[0].ToString(), System.Globalization.NumberStyles.HexNumber) + int.Parse(len2[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                                    var hexPayload = len2.Remove(0, 2);

                                    sb = new StringBuilder();

                                    for (var x = 0; x < ((2 * l2) - 1) && x + 1 < hexPayload.Length; x += 2)
                                    {
                                        var s1 = hexPayload.Substring(x, 2);
                                        var h1 = Convert.ToUInt32(s1, 16);
                                        var c = Convert.ToChar(h1); // convert from int back to printable character

                                        sb.Append(c); // update the output
                                    }

                                    LasParameter(sb.ToString(), command);
                                }
                            }
                        }
                        else if (parValue.paramValue.Contains("ks(0c") && parValue.paramValue.Contains(",off"))
                        {
                            //CO Key Released with this line number
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Applies decoded display text to the endpoint's connection, with the branch chosen by the
        /// connection state and direction. parameter is the decoded text, lcdp-prefixed when it
        /// comes from an lcdp decode, or the shared sb text, which may be empty. tParam is the raw
        /// signal value, parsed separately by the branches that use MgcpParametersLogger.ParseLCDP.
        /// Most branches only fill values that are empty or hold a marker such as las or rdl, so
        /// the marker strings set elsewhere decide what gets overwritten.
        /// </summary>
        private static void LcdpParameter(string parameter, MGCP_Command command, string tParam = null)
        {
            //если вызов уже начался то нужно пытаться читать отоброжаемые номера из ldcp параметра
            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                TcpConsole.WriteLine("ldcp parameter received, but there is no any connection for " + command.endPoint);
            else
            {
                MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                // Above log level 3 the raw value is parsed for diagnostics only, and the result
                // is discarded.
                if(VoipRecLib.logLevel>3)
                {
                    LcdpParserResult lcdp = VRL.Utilities.MgcpParametersLogger.ParseLCDP(tParam);
                    if (lcdp != null)
                        TcpConsole.WriteLine(string.Format("LCDP PARSED: Caller: {0}\nTRUNK Nr: {1}", lcdp.Phone, lcdp.TrunkNr));
                    else
                        TcpConsole.WriteLine("LCDP PARSED: NULL");
                }

                try
                {
                    // Connected outgoing call: the parsed Phone text names the far end. Its lines
                    // become CalleeID in the form second<first>, so Phone 200\nDesk gives
                    // Desk<200>. When the second line is empty, the first line is split at ':'
                    // instead, so 200:Desk\n gives 200<Desk>. Single-line text only changes caller
                    // and fires no event.
                    if (mconnection.connectionState == ConnectionState.connected && mconnection.callDir == MgcpConnection.CallDirection.outgoing)
                    {
                        TcpConsole.WriteLine("Getting display information from lcdp parameter for existing outgoing connection");
                        LcdpParserResult lcdp = VRL.Utilities.MgcpParametersLogger.ParseLCDP(tParam);
                        if(lcdp != null)
                        {
                            string content = lcdp.Phone; 
                            // caller is replaced only by non-empty text, so an empty Phone keeps
                            // the earlier caller.
                            if (!string.IsNullOrEmpty(content)) mconnection.caller = content;
                            string[] ary = content.Split('\n');
                            if (ary.Length > 1)
                            {
                                if (!string.IsNullOrEmpty(ary[1])) mconnection.CalleeID = ary[1] + "<" + ary[0] + ">";
                                else
                                {
                                    var firstLine = ary[0];
                                    var firstLineParts = firstLine.Split(':');
                                    if (firstLineParts.Length > 1)
                                        mconnection.CalleeID = firstLineParts[0] + "<" + firstLineParts[1] + ">";
                                    else mconnection.CalleeID = ary[0];
                                }

                                // The call-updated event carries an empty comment, and its audio
                                // path is the audio folder, a backslash and the file name.
                                VoipRecLib.On_EvtCallUpdated(
                                                VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                                VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                                VoipRecLib.mgcpConnections[command.endPoint].CallerIP.ToString(),
                                                VoipRecLib.mgcpConnections[command.endPoint].CallerID,
                                                VoipRecLib.mgcpConnections[command.endPoint].CalleeIP.ToString(),
                                                VoipRecLib.mgcpConnections[command.endPoint].CalleeID,
                                                VoipRecLib.mgcpConnections[command.endPoint].InitTime,
                                                VoipRecLib.mgcpConnections[command.endPoint].ConnectTime,
                                                VoipRecLib.mgcpConnections[command.endPoint].connectionID,
                                                VoipRecLib.audioFolder + "\\" + VoipRecLib.mgcpConnections[command.endPoint].audioFileName,
                                                (int)VoipRecLib.mgcpConnections[command.endPoint].callDir,
                                                "");
                                TcpConsole.WriteLine("\r\nLCDP: Cnct_Oug: CALL UPDATED Event Fired for " + VoipRecLib.GetExtByMac(command.endPoint) + " - " + command.endPoint + "\r\n");
                            }
                        }
                    }
                    // Picked-up incoming call. The caller comes from the command's own lcdp(2
                    // signal, since "lcdp(" + 2 is the text lcdp(2, and not from the method's
                    // arguments. Each non-matching value met before it sets the no-more-data
                    // comment, which a successful parse then overwrites before the break.
                    if (mconnection.connectionState == ConnectionState.pickup && mconnection.callDir == MgcpConnection.CallDirection.incoming)
                    {
                        foreach (MGCP_Parameter par in command.messParameterList)
                        {
                            if (par.paramName == "S")
                            {
                                foreach (SignalRequestParameter parValue in par.paramValueList)
                                {
                                    if (parValue.paramValue.StartsWith("lcdp("+2))
                                    {
                                        LcdpParserResult lcdp = VRL.Utilities.MgcpParametersLogger.ParseLCDP(parValue.paramValue);
                                        if (lcdp != null)
                                        {
                                            mconnection.caller = lcdp.Phone;
                                            mconnection.Comment = "Picked Up";
                                            mconnection.IsPickedUp = true;
                                            break;
                                        }
                                        else
                                        {
                                            // A failed parse only logs here, and the scan
                                            // continues with the next value.
                                            TcpConsole.WriteLine("\r\nPicked Up Call processed.\r\n");
                                        }
                                    }
                                    else
                                    {
                                        mconnection.Comment = "Picked Up. No more data.";
                                    }
                                }
                            }
                        }

                        // dialed records this phone as the answering side, in the form ownerDN or
                        // ownerDN:ownerName, for example 200:Desk.
                        mconnection.dialed = mconnection.ownerDN +
                            (string.IsNullOrEmpty(mconnection.ownerName) ? "" : ":" + mconnection.ownerName);

                        // Returning from inside the try skips the PrintMgcpConnectionList call at
                        // the end of this method, for pickups only.
                        return;
                    }
                    // Ringing call. Only when caller holds the las marker, which
                    // SetUpAlertingConnection sets when extension ringing turns into CO ringing,
                    // is caller replaced from decoded lcdp text. With a single line, the whole
                    // line becomes caller and callerName is cleared.
                    if (mconnection.connectionState == ConnectionState.ringingOnExt || mconnection.connectionState == ConnectionState.ringingOnCO)
                    {
                        if (mconnection.caller == "las" && parameter.StartsWith("lcdp") && parameter.Length > 4)
                        {
                            // This gives a provisional caller, taken from the first line after the
                            // four-character lcdp prefix is dropped; the branches below replace
                            // it.
                            mconnection.caller = parameter.Remove(0, 4).Split('\n')[0];
                            string caller = parameter.Remove(0, 4);

                            if(caller.Split('\n').Length>1)
                            {
                                string strdbg = string.Empty;
                                foreach (var x in caller.Split('\n'))
                                {
                                    strdbg += x + "\r\n";
                                }
                                TcpConsole.WriteLine("Debug Display Strings:\r\n" + strdbg);
                                // With several lines, a non-empty third line becomes caller and
                                // the first line becomes callerName. Otherwise the first line is
                                // split at ':', so lcdp300:Desk\nX\n gives caller 300 and name
                                // Desk.
                                if (!string.IsNullOrEmpty(caller.Split('\n')[2]))
                                {
                                    mconnection.caller = caller.Split('\n')[2];
                                    mconnection.callerName = caller.Split('\n')[0];
                                }
                                else
                                {
                                    string firstLine = caller.Split('\n')[0];
                                    if (firstLine.Split(':').Length > 1)
                                    {
                                        mconnection.caller = firstLine.Split(':')[0];
                                        mconnection.callerName = firstLine.Split(':')[1];
                                    }
                                    else
                                    {
                                        mconnection.caller = caller.Split('\n')[0];
                                        mconnection.callerName = "";
                                    }
                                }
                            }
                            else
                            {
                                mconnection.caller = caller.Split('\n')[0];
                                mconnection.callerName = "";
                            }
                        }
                    }
                    else
                    {
                        // In any other state, the markers in dialed decide the extraction. las or
                        // rdl combined with text starting las takes everything after those three
                        // characters.
                        if (mconnection.dialed == "las" && parameter.StartsWith("las"))
                        {
                            mconnection.dialed = parameter.Remove(0, 3);
                            TcpConsole.WriteLine("\r\nDialed extracted from LCDP parameter at las+las: "
                                + mconnection.dialed);
                        }
                        if (mconnection.dialed == "rdl" && parameter.StartsWith("las"))
                        {
                            mconnection.dialed = parameter.Remove(0, 3);
                            TcpConsole.WriteLine("\r\nDialed extracted from LCDP parameter: at rdl+las "
                                + mconnection.dialed);
                        }
                        // las combined with lcdp text that contains ':' and no character of code 1
                        // takes the part between the prefix and the first ':', so lcdp123:Name
                        // gives 123.
                        if (mconnection.dialed == "las" && parameter.StartsWith("lcdp") && parameter.Contains(':') && !parameter.Contains((char)1))
                        {
                            mconnection.dialed = parameter.Remove(0, 4).Substring(0, parameter.Remove(0, 4).IndexOf(':'));
                            TcpConsole.WriteLine("\r\nDialed extracted from LCDP parameter: at las+lcdp"
                                + mconnection.dialed);
                        }
                        // A CTI-initiated originated call always takes dialed from the text up to
                        // the first ':'. Text with no ':' makes Substring throw, and the catch
                        // below logs it.
                        if (mconnection.CTI_Initiated && mconnection.connectionState == ConnectionState.originated)
                        {
                            mconnection.dialed = parameter.Remove(0, 4).Substring(0, parameter.Remove(0, 4).IndexOf(':'));
                            TcpConsole.WriteLine("\r\nDialed extracted from LCDP parameter: at las+lcdp: "
                                + mconnection.dialed);
                        }
                        // A CTI-initiated call still in the initiated state uses only las text.
                        // With a ':' the first four characters are dropped before cutting at ':',
                        // so lasX123:N gives 123; without one, everything after las is used.
                        if (mconnection.CTI_Initiated && mconnection.connectionState == ConnectionState.initiated)
                        {
                            if (parameter.StartsWith("las"))
                            {
                                if (parameter.Contains(':')) mconnection.dialed = parameter.Remove(0, 4).Substring(0, parameter.Remove(0, 4).IndexOf(':'));
                                else mconnection.dialed = parameter.Remove(0, 3);
                                TcpConsole.WriteLine("\r\nDialed extracted from LAS parameter: at las+lcdp: "
                                    + mconnection.dialed);
                            }
                        }
                        // A call answered by CO key takes its caller from the raw value parsed by
                        // ParseLCDP.
                        if (mconnection.connectionState == ConnectionState.answeredByCOkey)
                        {
                            LcdpParserResult lcdp = VRL.Utilities.MgcpParametersLogger.ParseLCDP(tParam);
                            if (lcdp != null) mconnection.caller = lcdp.Phone;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any parsing or indexing failure above is logged with the raw value and stops
                    // further updates for this signal. The connection keeps whatever had already
                    // been assigned.
                    TcpConsole.WriteLine(string.Format("LCDP PARSING ERROR: {0}\nPARAMETER: {1}", ex.Message, tParam));
                }
                // Printed after every update except the pickup branch, which returns earlier.
                PacketProcessing.PrintMgcpConnectionList();
            }
        }



        /// <summary>
        /// Process LAS parameter.
        /// </summary>
        /// <param name="parameterPayload">Decoded LAS parameter text.</param>
        /// <param name="command">Commands description object.</param>
        private static void LasParameter(string parameterPayload, MGCP_Command command)
        {
            // The connection is indexed without a ContainsKey check, so callers must only reach
            // this point when a connection exists for the endpoint.
            MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];

            // All three branches behave the same way: a payload longer than two characters
            // replaces dialed, whether it held the rdl redial marker, the jrnl journal marker or
            // anything else. Only the log line differs. A payload of two characters or fewer
            // leaves dialed unchanged, marker included.
            if (mconnection.dialed == "rdl" )
            {
                if (parameterPayload.Length > 2)
                {
                    mconnection.dialed = parameterPayload;
                    TcpConsole.WriteLine("\r\nRedialed number parsed from LAS parameter: " + mconnection.dialed);
                }
            }
            else if(mconnection.dialed == "jrnl")
            {
                if (parameterPayload.Length > 2)
                {
                    mconnection.dialed = parameterPayload;
                    TcpConsole.WriteLine("\r\nJournal item number parsed from LAS parameter: " + mconnection.dialed);
                }
            }
            else
            {
                if (parameterPayload.Length > 2)
                {
                    mconnection.dialed = parameterPayload;
                    TcpConsole.WriteLine("\r\nNumber parsed from LAS parameter: " + mconnection.dialed);
                }
            }
        }


        /// <summary>
        /// Process MGCP CRCX and CPCR Commands depends on RQNT packet before.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacket">UdpPacket object.</param>
        private static void CRCX(MGCP_Command command, UdpPacket udpPacket)
        {
            // Connections are keyed by endpoint name, so the endpoint also serves as the
            // connection id and channel key here.
            string loc_conn_id = command.endPoint;
            // Nothing happens unless a key, ring, journal or CTI event has already created a
            // connection for this endpoint, and the current message carries SDP, read from the
            // static MGCP_Message.sdp.
            if (!(string.IsNullOrEmpty(loc_conn_id)) && VoipRecLib.mgcpConnections.ContainsKey(command.endPoint) && MGCP_Message.sdp != null)
            {
                if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                {
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                    // The protocol set here is what DLCX later checks before marking the
                    // connection.
                    mconnection.protocol = "MGCP";
                    mconnection.connectionID = loc_conn_id;
                    // Reserves a channel for the id. The returned index travels with every event
                    // raised for this call, and GetIdx below looks up the same id again.
                    mconnection.chnIndex = VoipRecLib.connectionsArray.Add(loc_conn_id);
                    // A pickup keeps the incoming direction set by UpdatePickUpConnection.
                    // Otherwise any dialed text, including the rdl, jrnl or las markers, makes the
                    // call outgoing, and with nothing dialed the CO-key flag decides.
                    if (mconnection.connectionState != ConnectionState.pickup)
                    {
                        if (!string.IsNullOrEmpty(mconnection.dialed))
                        {
                            mconnection.callDir = MgcpConnection.CallDirection.outgoing;
                        }
                        else
                        {
                            if (mconnection.IsInitiatedOnCO) mconnection.callDir = MgcpConnection.CallDirection.outgoing;
                            else mconnection.callDir = MgcpConnection.CallDirection.incoming;
                        }
                    }

                    // IP roles: for a call started by CO key, the packet source is the callee and
                    // the destination the caller. For every other call it is the reverse.
                    if (mconnection.IsInitiatedOnCO)
                    {
                        mconnection.CalleeIP = ((IPPacket)udpPacket.ParentPacket).SourceAddress;
                        mconnection.CallerIP = ((IPPacket)udpPacket.ParentPacket).DestinationAddress;
                    }
                    else
                    {
                        mconnection.CallerIP = ((IPPacket)udpPacket.ParentPacket).SourceAddress;
                        mconnection.CalleeIP = ((IPPacket)udpPacket.ParentPacket).DestinationAddress;
                    }

                    // For CO-key calls, caller and dialed are used as they stand. Other calls pair
                    // number and name with ':'. With nothing dialed, caller 100, ownerDN 200 and
                    // empty names, this gives CallerID 100: and CalleeID 200:. With dialed 300,
                    // the owner becomes the caller and 300 with dialedName becomes the callee.
                    if (mconnection.connectionState != ConnectionState.pickup)
                    {
                        if (mconnection.IsInitiatedOnCO)
                        {
                            mconnection.CallerID = mconnection.caller;
                            mconnection.CalleeID = mconnection.dialed;
                        }
                        else
                        {
                            mconnection.CallerID = string.IsNullOrEmpty(mconnection.dialed) ? mconnection.caller + ":" + mconnection.callerName : mconnection.ownerDN + ":" + mconnection.ownerName;
                            mconnection.CalleeID = string.IsNullOrEmpty(mconnection.dialed) ? mconnection.ownerDN + ":" + mconnection.ownerName : mconnection.dialed + ":" + mconnection.dialedName;
                        }
                    }
                    else
                    {
                        // Pickups take caller and dialed as they stand. The pickup branch of
                        // LcdpParameter sets dialed to the owner's number when it has run.
                        mconnection.CallerID = mconnection.caller;
                        mconnection.CalleeID = mconnection.dialed;
                    }

                    // DigitDetected and the button handlers also treat connectStarted as in-call.
                    mconnection.connectionState = ConnectionState.connectStarted;
                    // The transaction id is kept so that this CRCX can be matched with its
                    // response.
                    mconnection.mgcpConnectTransactionID = command.transactionID;


                    // Each audio media line sets the RTP port of whichever party's IP equals the
                    // packet source address. A party that matches neither keeps its earlier port.
                    foreach (LumiSoft.Net.SDP.SDP_MediaDescription mDescr in MGCP_Message.sdp.MediaDescriptions)
                    {
                        if (mDescr.MediaType == "audio")
                        {
                            TcpConsole.WriteLine("\r\nFrom CRCX REQUEST with CallID: " + mconnection.connectionID + "- Got RTP Media Port for remote endpoint: " + ((IPPacket)udpPacket.ParentPacket).SourceAddress?.ToString() + ":" + mDescr.Port.ToString());
                            if (VoipRecLib.mgcpConnections[loc_conn_id].CallerIP.ToString() == ((IPPacket)udpPacket.ParentPacket).SourceAddress.ToString()) VoipRecLib.mgcpConnections[loc_conn_id].CallerRTPPort = mDescr.Port;
                            if (VoipRecLib.mgcpConnections[loc_conn_id].CalleeIP.ToString() == ((IPPacket)udpPacket.ParentPacket).SourceAddress.ToString()) VoipRecLib.mgcpConnections[loc_conn_id].CalleeRTPPort = mDescr.Port;
                        }
                    }

                    // The SDP connection address, with this side's RTP port (the callee port for
                    // CO-key calls, the caller port otherwise), is added as a recorded RTP
                    // endpoint, without a duplicate check. IPAddress.Parse throws when the address
                    // is not a literal IP.
                    if (MGCP_Message.sdp.Connection != null)
                    {
                        if (mconnection.IsInitiatedOnCO)
                        {
                            IPEndPoint r_ep = new IPEndPoint(IPAddress.Parse(MGCP_Message.sdp.Connection.Address), mconnection.CalleeRTPPort);
                            mconnection.rtpEndPointList.Add(r_ep);
                        }
                        else
                        {
                            IPEndPoint r_ep = new IPEndPoint(IPAddress.Parse(MGCP_Message.sdp.Connection.Address), mconnection.CallerRTPPort);
                            mconnection.rtpEndPointList.Add(r_ep);
                        }
                    }

                    TcpConsole.WriteLine("\r\nGetRawDataFileName Event Fired\r\n");
                        // The file names are obtained before the CallOffered event, which carries
                        // the audio file name. The raw data name uses the channel index from
                        // GetIdx, while the wav name uses the stored chnIndex.
                        string rawDataFileName = VoipRecLib.On_EvtGetRawDataFileName(
                                                    VoipRecLib.connectionsArray.GetIdx(loc_conn_id),
                                                    VoipRecLib.mgcpConnections[loc_conn_id].protocol,
                                                    loc_conn_id,
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CallerID,
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CalleeID
                                                    );
                        VoipRecLib.mgcpConnections[loc_conn_id].rawDataFileName = rawDataFileName;
                        VoipRecLib.mgcpConnections[loc_conn_id].audioFileName = VoipRecLib.On_EvtGetWavFileName(VoipRecLib.mgcpConnections[loc_conn_id].chnIndex, "MGCP", loc_conn_id, VoipRecLib.mgcpConnections[loc_conn_id].CallerID, VoipRecLib.mgcpConnections[loc_conn_id].CalleeID);
                        // The folder is stored on the connection, so later events can rebuild the
                        // full path.
                        VoipRecLib.mgcpConnections[loc_conn_id].audioFolder = VoipRecLib.audioFolder;
                        // The CallOffered event below passes the bare audio file name, while the
                        // update and idle events elsewhere pass the folder and name together.
                        TcpConsole.WriteLine("RawData File Name is Set to: " + rawDataFileName + "\r\nIn Directory: " + VoipRecLib.audioFolder);

                        //connection initiated\ringing on\answered by me OUT ON-NET or pickup
                        VoipRecLib.On_EvtCallOffered(
                                                    VoipRecLib.mgcpConnections[loc_conn_id].chnIndex,
                                                    VoipRecLib.mgcpConnections[loc_conn_id].protocol, 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CallerIP.ToString(), 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CallerID, 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CalleeIP.ToString(), 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].CalleeID, 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].InitTime, 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].connectionID, 
                                                    VoipRecLib.mgcpConnections[loc_conn_id].audioFileName, 
                                                    (int)VoipRecLib.mgcpConnections[loc_conn_id].callDir, 
                                                    loc_conn_id,
                                                    VoipRecLib.mgcpConnections[loc_conn_id].Comment
                                                    );
                    TcpConsole.WriteLine("\r\nCALL OFFERED EVENT FIRED. Dialed: " + mconnection.dialed + "\r\nDirection: " + mconnection.callDir.ToString());
                    PacketProcessing.PrintMgcpConnectionList();
                }
            }
        }

        /// <summary>
        /// Update connection data after CRCX on cctl(00) request.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacke">UdpPacket object.</param>
        /// <param name="paramValueList">List of parameter object.</param>
        private static void PostCRCX(MGCP_Command command, UdpPacket udpPacke, List<object> paramValueList)
        {
            // Two mutually exclusive paths, chosen by IsPickedUp, and each ends in a one-shot 150
            // ms timer that fires EvtCallUpdated.
            string connectionID = command.endPoint;
            if (!(string.IsNullOrEmpty(connectionID)) && VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
            {
                if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint) && VoipRecLib.mgcpConnections[command.endPoint].IsPickedUp)
                {
                    // By default, System.Timers.Timer raises Elapsed on a thread-pool thread, so
                    // the event is fired off the packet thread. Every value is read from
                    // mgcpConnections when the timer fires, so any changes made during those 150
                    // ms are what gets reported.
                    System.Timers.Timer delayTimer = new System.Timers.Timer(150);
                    // With AutoReset false the timer fires once, and the handler also stops and
                    // disposes it.
                    delayTimer.AutoReset = false;

                    delayTimer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        delayTimer.Stop();
                        VoipRecLib.On_EvtCallUpdated(
                                                    VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                                    VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                                    VoipRecLib.mgcpConnections[command.endPoint].CallerIP.ToString(),
                                                    VoipRecLib.mgcpConnections[command.endPoint].CallerID,
                                                    VoipRecLib.mgcpConnections[command.endPoint].CalleeIP.ToString(),
                                                    VoipRecLib.mgcpConnections[command.endPoint].CalleeID,
                                                    VoipRecLib.mgcpConnections[command.endPoint].InitTime,
                                                    VoipRecLib.mgcpConnections[command.endPoint].ConnectTime,
                                                    VoipRecLib.mgcpConnections[command.endPoint].connectionID,
                                                    VoipRecLib.audioFolder + "\\" + VoipRecLib.mgcpConnections[command.endPoint].audioFileName,
                                                    (int)VoipRecLib.mgcpConnections[command.endPoint].callDir,
                                                    VoipRecLib.mgcpConnections[connectionID].Comment
                                                    );
                        TcpConsole.WriteLine("\r\nCALL UPDATED EVENT FIRED for PICKED UP CALL for" + VoipRecLib.GetExtByMac(command.endPoint) + " - " + command.endPoint + "\r\n");
                        delayTimer.Dispose();
                    };

                    delayTimer.Start();
                }


                // Connected and not picked up: the first lcdp(2 value in the list supplies the
                // party shown on the display, stored as caller for incoming calls and as CalleeID
                // for outgoing ones. An empty or unparsable value leaves the ids unchanged, but
                // the update event is still scheduled.
                if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint) &&
                    VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected &&
                    VoipRecLib.mgcpConnections[command.endPoint].IsPickedUp == false) 
                {
                    foreach (SignalRequestParameter parValue in paramValueList)
                    {
                        if (parValue.paramValue.Contains("lcdp("+ "2"))
                        {

                            if (VoipRecLib.logLevel > 5)
                            {
                                MgcpParametersLogger.WriteLog(parValue.paramValue, command.endPoint);
                            }
                            //figure out which of the numbers is the caller and designate it so
                            LcdpParserResult lcdp = VRL.Utilities.MgcpParametersLogger.ParseLCDP(parValue.paramValue.ToString());
                            // lcdp?.Phone keeps a null parse result from throwing and yields null
                            // instead.
                            string content = lcdp?.Phone;
                            if (!string.IsNullOrEmpty(content))
                            {
                                if (VoipRecLib.mgcpConnections[command.endPoint].callDir == MgcpConnection.CallDirection.incoming)
                                {
                                    VoipRecLib.mgcpConnections[command.endPoint].CallerID = content;
                                    VoipRecLib.mgcpConnections[command.endPoint].caller = content;
                                }
                                if (VoipRecLib.mgcpConnections[command.endPoint].callDir == MgcpConnection.CallDirection.outgoing)
                                    VoipRecLib.mgcpConnections[command.endPoint].CalleeID = content;
                            }

                            break;
                        }
                    }
                    System.Timers.Timer delayTimer = new System.Timers.Timer(150);
                    delayTimer.AutoReset = false;

                    delayTimer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        delayTimer.Stop();
                        VoipRecLib.On_EvtCallUpdated(
                                                    VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                                    VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                                    VoipRecLib.mgcpConnections[command.endPoint].CallerIP.ToString(),
                                                    VoipRecLib.mgcpConnections[command.endPoint].CallerID,
                                                    VoipRecLib.mgcpConnections[command.endPoint].CalleeIP.ToString(),
                                                    VoipRecLib.mgcpConnections[command.endPoint].CalleeID,
                                                    VoipRecLib.mgcpConnections[command.endPoint].InitTime,
                                                    VoipRecLib.mgcpConnections[command.endPoint].ConnectTime,
                                                    VoipRecLib.mgcpConnections[command.endPoint].connectionID,
                                                    VoipRecLib.audioFolder + "\\" + VoipRecLib.mgcpConnections[command.endPoint].audioFileName,
                                                    (int)VoipRecLib.mgcpConnections[command.endPoint].callDir,
                                                    VoipRecLib.mgcpConnections[connectionID].Comment
                                                    );
                        TcpConsole.WriteLine("\r\nPost CRCX: CALL UPDATED Event Fired for " + VoipRecLib.GetExtByMac(command.endPoint) + " - " + command.endPoint + "\r\n");
                        delayTimer.Dispose();
                    };

                    delayTimer.Start();
                }
            }

        }

        /// <summary>
        /// Process MGCP MDCX Command depends on MDCX packet before.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacket">UdpPacket object.</param>
        private static void MDCX(MGCP_Command command, UdpPacket udpPacket)
        {
            // i records how far the handler got, and the catch writes it to the error log. For
            // example, 9 means the SDP address or port was rejected while the endpoint was being
            // built.
            int i = 0;
            try
            {
                // The M parameter, the connection mode, is stored as text taken from its first
                // value.
                if (!(string.IsNullOrEmpty(command.endPoint)) && VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                {
                    i = 1;
                    foreach (MGCP_Parameter par in command.messParameterList)
                    {
                        i = 20;
                        if (par.paramName == "M")
                        {
                            i = 200;
                            VoipRecLib.mgcpConnections[command.endPoint].ConnectionModeValue = par.paramValueList[0].ToString();
                        }
                        i++;
                    }
                }
                i = 3;
                string loc_conn_id = command.endPoint;
                // From here on, the SDP is read only if the endpoint has a connection and the
                // static MGCP_Message.sdp is set.
                if (!string.IsNullOrEmpty(loc_conn_id) && VoipRecLib.mgcpConnections.ContainsKey(loc_conn_id) && MGCP_Message.sdp != null)
                {
                    i = 4;
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[loc_conn_id];
                    i = 5;
                    mconnection.mgcpModifyTransactionID = command.transactionID;
                    i = 6;
                    // For CO-key calls the callee is refreshed from dialed, which DigitDetected
                    // keeps extending with the digits pressed during the call.
                    if (mconnection.IsInitiatedOnCO)
                    {
                        mconnection.CalleeID = mconnection.dialed;
                    }

                    // DigitDetected and the button handlers treat connectedModified as in-call.
                    mconnection.connectionState = ConnectionState.connectedModified;
                    // rtpPort stays -1 when no audio media line exists. IPEndPoint then rejects
                    // that port, which ends in the catch with i = 9.
                    int rtpPort = -1;
                    // Only the first audio line is used. Its port becomes the caller's RTP port
                    // when the packet source is the caller's IP.
                    foreach (LumiSoft.Net.SDP.SDP_MediaDescription mDescr in MGCP_Message.sdp.MediaDescriptions)
                    {
                        i = 7;
                        if (mDescr.MediaType == "audio")
                        {
                            i = 70;
                            TcpConsole.WriteLine("From MDCX REQUEST with CallID: " + mconnection.connectionID + "- Got RTP Media Port: " + ((IPPacket)udpPacket.ParentPacket).SourceAddress?.ToString() + ":" + mDescr.Port.ToString());
                            i = 700;
                            if((VoipRecLib.mgcpConnections.ContainsKey(mconnection.connectionID) &&
                                VoipRecLib.mgcpConnections[mconnection.connectionID].CallerIP != null) &&
                                VoipRecLib.mgcpConnections[mconnection.connectionID].CallerIP.ToString() == ((IPPacket)udpPacket.ParentPacket).SourceAddress.ToString())
                            {
                                VoipRecLib.mgcpConnections[mconnection.connectionID].CallerRTPPort = mDescr.Port;
                            }
                            i = 7000;
                            rtpPort = mDescr.Port;
                            break;
                        }
                        i++;
                    }
                    i = 8;
                    if (MGCP_Message.sdp.Connection != null)
                    {
                        i = 9;
                        IPEndPoint r_ep = new IPEndPoint(IPAddress.Parse(MGCP_Message.sdp.Connection.Address), rtpPort);
                        i = 10;
                        // IPEndPoint equality compares address and port, so a repeated MDCX does
                        // not add the same endpoint twice.
                        if (!mconnection.rtpEndPointList.Contains(r_ep)) mconnection.rtpEndPointList.Add(r_ep);
                    }
                    
                }
                PacketProcessing.PrintMgcpConnectionList();
            }
            catch(Exception ex)
            {
                BradaTro.Log.LogUtils.WriteErrLog(ex, "[MDCX] At step: " + i.ToString(), true, "errorsmgcp.txt");
            }
        }

        /// <summary>
        /// Process MGCP DLCX Command depends on MDCX packet before.
        /// </summary>
        /// <param name="command">Commands description object.</param>
        /// <param name="udpPacket">UdpPacket object.</param>
        private static void DLCX(MGCP_Command command, UdpPacket udpPacket)
        {
            // The connection is not removed here. This stores the delete transaction id and sets
            // SeenBYE, leaving teardown to whatever reads that flag. Only connections whose
            // protocol is MGCP, which CRCX assigns, are marked.
            if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
            {
                if (VoipRecLib.mgcpConnections.Count > 0)
                {
                    if (VoipRecLib.mgcpConnections[command.endPoint].protocol == "MGCP")
                    {
                        VoipRecLib.mgcpConnections[command.endPoint].mgcpDeleteTransactionID = command.transactionID;
                        VoipRecLib.mgcpConnections[command.endPoint].SeenBYE = true;
                    }
                }
            }
        }

        /// <summary>
        /// Track digits pressing.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts.</param>
        /// <param name="value">Digit.</param>
        /// <param name="command">Commands description object.</param>
        private static void DigitDetected(UdpPacket udpPacket, PhoneState phoneState, string value, MGCP_Command command)
        {
            // Digits count only when the endpoint is idle or has no recorded mode. In the menu,
            // ringing and busy modes they are ignored.
            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint) && VoipRecLib.endPointStates[command.endPoint].deviceMode != "idle")
            {
                return;
            }

            if (VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
            {
                // Key code to text: 2a gives *, 23 gives #, and any other code drops its first
                // character, so 37 gives 7.
                string pressedKey = value == "2a" ? "*" : (value == "23" ? "#" : value.Remove(0, 1));

                // While the call is still being set up, each digit extends the dialed number.
                if (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.initiated)
                {
                    VoipRecLib.mgcpConnections[command.endPoint].dialed += pressedKey;
                }

                // Numeric form for the pause check: * becomes 10, # becomes 11, and digits keep
                // their value.
                int dtmfInt = value == "2a" ? 10 : (value == "23" ? 11 : Convert.ToInt16(value.Remove(0, 1)));
                // Pressing the configured pause key during a connected call toggles paused.
                // Outside a connected call the key gets only the normal digit handling.
                if (dtmfInt == VoipRecLib.pauseKey) //grab temporary pause/resume audio aquiring in call
                {
                    if(VoipRecLib.mgcpConnections[command.endPoint].CallConnected)
                        VoipRecLib.mgcpConnections[command.endPoint].paused = !VoipRecLib.mgcpConnections[command.endPoint].paused; //inverse bool condition

                }

                // In-call digits extend dialed on CO-key calls, and MDCX copies that into
                // CalleeID. On other calls they are collected with a trailing space in
                // receivedDTMFstring, so 1 then 2 gives "1 2 ".
                if (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectStarted || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectedModified)
                {
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                    if (mconnection.IsInitiatedOnCO)
                    {
                        mconnection.dialed += pressedKey;
                    }
                    else
                    {
                        mconnection.receivedDTMFstring += pressedKey + " ";
                    }
                }

                // Every digit on a known connection raises the in-call DTMF event, setup digits
                // included, with the digit and the accumulated string.
                VoipRecLib.On_EvtInCallDTMF(
                                            VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                            VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                            pressedKey,
                                            VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring);
            }
            else
            {
                // With no connection yet, a digit starts a new initiated connection only if a
                // channel is free, and that first digit becomes dialed.
                if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                {
                    return;
                }
                else
                {
                    MgcpConnection mconnection = SetNewConnection(udpPacket, command, false);
                    mconnection.dialed += (value == "2a" ? "*" : (value == "23" ? "#" : value.Remove(0, 1)));
                }
            }
            PacketProcessing.PrintMgcpConnectionList();
        }


        /// <summary>
        /// Tracks menu button pressing.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts</param>
        /// <param name="value">Button key.</param>
        /// <param name="command">Commands description object.</param>
        private static void MenuButtonPressed(UdpPacket udpPacket, PhoneState phoneState, string value, MGCP_Command command)
        {
            // Every button handler returns early while the endpoint is in the pgmm(01) mode set by
            // RQNT.
            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint) && VoipRecLib.endPointStates[command.endPoint].deviceMode == "pgmm(01)")
            {
                return;
            }

            // Code 02 discards a connection that is still being dialed and leaves established
            // calls untouched.
            if (value == "02") //clear
            {
                TcpConsole.WriteLine("Menu Button CLEAR pressed: ");
                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
                MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                if (mconnection.connectionState == ConnectionState.initiated)
                    VoipRecLib.mgcpConnections.Remove(command.endPoint);
                
            }

            PacketProcessing.PrintMgcpConnectionList();
        }


        /// <summary>
        /// Tracks fk0B button pressing.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts</param>
        /// <param name="value">Button key.</param>
        /// <param name="command">Commands description object.</param>
        private static void ButtonPressedFK0B(UdpPacket udpPacket, PhoneState phoneState, string value, MGCP_Command command)
        {
            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint) && VoipRecLib.endPointStates[command.endPoint].deviceMode == "pgmm(01)")
            {
                return;
            }

            // Redial puts the rdl marker into dialed, either on a new connection (when none exists
            // and a channel is free) or on an existing one that is still initiated. LasParameter
            // or LcdpParameter later replace the marker with the number.
            if (value == "01") //redial
            {
                Console.WriteLine("Redial: ");

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                {
                    if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                    {
                        return;
                    }
                    else
                    {
                        MgcpConnection mconnection = SetNewConnection(udpPacket, command, false);
                        mconnection.dialed = "rdl";
                    }
                }
                else
                {
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];

                    if (mconnection.connectionState == ConnectionState.initiated)
                        mconnection.dialed = "rdl";
                }
            }

            // Any of these six codes requires an existing connection. Transfer 00, hold 07 and
            // conference 02 each append a tag to receivedDTMFstring and raise the DTMF event while
            // a call is in progress.
            if (value == "00" || value == "02" || value == "04" || value == "06" || value == "07" ||
                value == "0a")
            {
                TcpConsole.WriteLine("Transfer or other: ");

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;

                if (value == "00" && //transfer (blind as attended transfer is unobservable)
                    (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectStarted
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectedModified))
                {
                    VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring += "TRFR ";
                    VoipRecLib.On_EvtInCallDTMF(
                                                VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                                VoipRecLib.mgcpConnections[command.endPoint].protocol, 
                                                "TRFR ", 
                                                VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring);
                }

                if (value == "07" && //Hold
                    (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectStarted
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectedModified))
                {
                    VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring += "HOLD ";
                    VoipRecLib.On_EvtInCallDTMF(
                                                VoipRecLib.mgcpConnections[command.endPoint].chnIndex, 
                                                VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                                "HOLD ", 
                                                VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring);
                }

                if (value == "02" && //Conf
                    (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectStarted
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectedModified))
                {

                    VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring += "CONF ";
                    
                    VoipRecLib.On_EvtInCallDTMF(
                                                VoipRecLib.mgcpConnections[command.endPoint].chnIndex, 
                                                VoipRecLib.mgcpConnections[command.endPoint].protocol,
                                                "CONF ", 
                                                VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring);
                }
                else
                {
                    // This else pairs only with the conference test. Every other code in the
                    // group, including transfer and hold, as well as a 02 outside a call,
                    // therefore also removes a connection still in the initiated state.
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                    if (mconnection.connectionState == ConnectionState.initiated)
                        VoipRecLib.mgcpConnections.Remove(command.endPoint);
                }
            }

            // 05 removes the last dialed character from a connection still being set up, so 123
            // becomes 12.
            if (value == "05")
            {
                TcpConsole.WriteLine("Joystic W: ");

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
                MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                if (mconnection.connectionState == ConnectionState.initiated)
                {
                    if (!string.IsNullOrEmpty(mconnection.dialed) && mconnection.dialed.Length > 0)
                        mconnection.dialed = mconnection.dialed.Remove(mconnection.dialed.Length - 1);
                    if (!string.IsNullOrEmpty(mconnection.dialed) && mconnection.dialed.Length == 0)
                        VoipRecLib.mgcpConnections.Remove(command.endPoint);
                }
            }

            // 08 appends P to dialed in any state.
            if (value == "08")
            {
                TcpConsole.WriteLine("Pause: ");

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
                MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                mconnection.dialed += "P";
            }
            PacketProcessing.PrintMgcpConnectionList();
        }

        /// <summary>
        /// Tracks fk0A button pressing.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts</param>
        /// <param name="value">Button key.</param>
        /// <param name="command">Commands description object.</param>
        private static void ButtonPressedFK0A(UdpPacket udpPacket, PhoneState phoneState, string value, MGCP_Command command)
        {
            if (VoipRecLib.endPointStates.ContainsKey(command.endPoint) && VoipRecLib.endPointStates[command.endPoint].deviceMode == "pgmm(01)")
            {
                return;
            }
            // Only code 02 does anything here: during a call it appends CONF and raises the DTMF
            // event. The other listed codes only log and have no effect.
            if (value == "00" || value == "02" || value == "04" || value == "06" || value == "07" ||
                value == "0a")
            {
                TcpConsole.WriteLine("Conference");

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;

                if (value == "02" && //Conf
                    (VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connected
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectStarted
                    || VoipRecLib.mgcpConnections[command.endPoint].connectionState == ConnectionState.connectedModified))
                {
                    VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring += "CONF ";
                    VoipRecLib.On_EvtInCallDTMF(
                                                VoipRecLib.mgcpConnections[command.endPoint].chnIndex,
                                                VoipRecLib.mgcpConnections[command.endPoint].protocol, 
                                                "CONF ", 
                                                VoipRecLib.mgcpConnections[command.endPoint].receivedDTMFstring);
                }
            }
        }

        /// <summary>
        /// Tracks CO-Key button pressing
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts</param>
        /// <param name="value">Button key.</param>
        /// <param name="command">Commands description object.</param>
        private static void CO_KeyPressed(UdpPacket udpPacket, PhoneState phoneState, string value, MGCP_Command command)
        {
            try
            {
                if (VoipRecLib.endPointStates.ContainsKey(command.endPoint) && VoipRecLib.endPointStates[command.endPoint].deviceMode == "pgmm(01)")
                {
                    return;
                }

                TcpConsole.WriteLine("[CO Key pressed]: " + value + " on: " + command.endPoint?.Remove(0, 3));

                if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                {

                    // Without a connection, a CO key pressed while the device is ringing is
                    // treated as answering an incoming CO call. While not ringing it starts an
                    // outgoing call from this phone. The endPointStates indexer throws if the
                    // endpoint is unknown, and the catch logs it.
                    if (VoipRecLib.endPointStates[command.endPoint].deviceMode == "device_ringing_on")
                    {
                        // Ringing makes SetNewConnection record the packet destination address as
                        // the first RTP endpoint. The phone's own number, looked up by the part of
                        // the endpoint after '@', becomes the callee.
                        MgcpConnection mconnection = SetNewConnection(udpPacket, command, true, true);
                        if (mconnection != null)
                        {
                            mconnection.IsInitiatedOnCO = false;
                            mconnection.CalleeID = VoipRecLib.mgcpPhonesNumbers[command.endPoint.Split('@')[1]];
                            mconnection.dialed = string.Empty;
                            // answeredByCOkey is the state in which LcdpParameter takes the caller
                            // from the parsed raw display value.
                            mconnection.connectionState = ConnectionState.answeredByCOkey;
                            mconnection.callDir = MgcpConnection.CallDirection.incoming;
                        }
                    }
                    else
                    {
                        // When not ringing, the key starts an outgoing call with this phone's
                        // number as caller, and dialed is emptied for the digits DigitDetected
                        // adds.
                        MgcpConnection mconnection = SetNewConnection(udpPacket, command, false, true);
                        if (mconnection != null)
                        {
                            mconnection.IsInitiatedOnCO = true;
                            mconnection.CallerID = VoipRecLib.mgcpPhonesNumbers[command.endPoint.Split('@')[1]];
                            mconnection.caller = VoipRecLib.mgcpPhonesNumbers[command.endPoint.Split('@')[1]];
                            mconnection.dialed = string.Empty;
                        }

                    }
                }
                else
                {
                    MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];

                    // After a busy tone, the existing connection is turned into an incoming call
                    // answered by CO key.
                    if (VoipRecLib.endPointStates[command.endPoint].deviceMode == "destination_busy")
                    {
                        mconnection.IsInitiatedOnCO = false;
                        mconnection.CalleeID = VoipRecLib.mgcpPhonesNumbers[command.endPoint.Split('@')[1]];
                        mconnection.dialed = string.Empty;
                        mconnection.connectionState = ConnectionState.answeredByCOkey;
                        mconnection.callDir = MgcpConnection.CallDirection.incoming;
                    }
                    else
                    {
                        // An initiated connection that rang as a CO call is answered. Any other
                        // initiated connection gets the las marker in dialed, so LcdpParameter or
                        // LasParameter take the number from the next display text.
                        if (mconnection.connectionState == ConnectionState.initiated)
                        {
                            if (mconnection.phoneState == PhoneState.ringOnCo)
                            {
                                mconnection.connectionState = ConnectionState.answeredByCOkey;
                                mconnection.phoneState = PhoneState.offHookByCOkey;
                            }
                            else
                            {
                                mconnection.dialed = "las";
                            }
                        }

                        // A ringing CO connection is answered. After that, a ring-off no longer
                        // matches it, because SetUpAlertingConnection calls RingOff only for the
                        // ringing states.
                        if (mconnection.connectionState == ConnectionState.ringingOnCO)
                        {
                            mconnection.connectionState = ConnectionState.answeredByCOkey;
                            mconnection.phoneState = PhoneState.offHookByCOkey;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BradaTro.Log.LogUtils.WriteErrLog(ex, "[CO Key pressed] + on: " + command.endPoint?.Remove(0, 3), true, "errorsmgcp.txt");
            }
        }

        /// <summary>
        /// Set some settings in connection's state.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="command">Commands description object.</param>
        /// <param name="ringing">Is there ringing icon.</param>
        /// <returns>Object MgcpConnection.</returns>
        private static MgcpConnection SetNewConnection(UdpPacket udpPacket, MGCP_Command command, bool ringing, bool byCO_Pressed = false)
        {
            // step is written to the error log on failure and shows the last stage reached.
            int step = 10000;
            // A GetAvailable result of -1 means no channel is free, and the caller receives null.
            if (VoipRecLib.connectionsArray.GetAvailable() == -1)
            {
                return null;
            }
            else
            {
                try
                {
                    step = 10001;
                    TcpConsole.WriteLine("SET NEW CONNECTION FOR " + command.endPoint);
                    step = 10002;
                    MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                    // Every new connection starts initiated, with InitTime taken from the capture
                    // time of the packet being processed.
                    mconnection.connectionState = ConnectionState.initiated;
                    step = 10003;
                    mconnection.InitTime = PacketProcessing.captureTime;
                    IPEndPoint r_ep = null;
                    // The first RTP endpoint uses the packet destination address for ringing calls
                    // and the source address otherwise, always with port 800. CRCX and MDCX add
                    // endpoints taken from the SDP later.
                    if (ringing)
                    {
                        step = 10004;
                        r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).DestinationAddress, 800);
                    }
                    else
                    {
                        if (byCO_Pressed)
                        {
                            r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 800);
                        }
                        else
                        {
                            step = 10005;
                            r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 800);
                        }

                    }

                    step = 10006;
                    mconnection.rtpEndPointList.Add(r_ep);
                    step = 10007;
                    // Callers check ContainsKey before calling, so the endpoint key is not yet
                    // present here.
                    VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                    step = 10008;
                    return mconnection;
                }
                catch(Exception ex)
                {
                    BradaTro.Log.LogUtils.WriteErrLog(ex, "[SetNewConnection] At step: " + step.ToString(), true, "errorsmgcp.txt");
                    return null;
                }
            }
            
        }
        

        /// <summary>
        /// This method set some settings in connection's state.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts.</param>
        /// <param name="command">Commands description object.</param>
        private static void SetUpConnection(UdpPacket udpPacket, PhoneState phoneState, MGCP_Command command)
        {
            // A state machine over the pair of connection state and phone state, driven by hook
            // and speaker events. Before each removal the state is set to deleted, so any other
            // reference to the object sees it as deleted.
            switch (phoneState)
            {
                // Off hook with no connection always creates one, without checking for a free
                // channel. It is marked offHook, with a source-address RTP endpoint on port 8000.
                case PhoneState.offHook:
                    //giving preference to "the first come"
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                        mconnection.connectionState = ConnectionState.initiated;
                        mconnection.InitTime = PacketProcessing.captureTime;
                        mconnection.phoneState = PhoneState.offHook;
                        IPEndPoint r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 8000);
                        mconnection.rtpEndPointList.Add(r_ep);
                        VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                    }
                    else
                    {
                        MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                        switch (mconnection.connectionState)
                        {
                            // A second off hook on an initiated off-hook connection removes it,
                            // while a speaker-only connection becomes offHook.
                            case ConnectionState.initiated:
                                if (mconnection.phoneState == PhoneState.offHook)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                if (mconnection.phoneState == PhoneState.speakerOnly)
                                    mconnection.phoneState = PhoneState.offHook;
                                break;
                            case ConnectionState.unavalable:
                                if (mconnection.phoneState == PhoneState.speakerOnly)
                                    mconnection.phoneState = PhoneState.offHook;
                                break;
                            // Off hook on a ringing connection answers it by moving it to
                            // connectStarted, which CRCX later overwrites.
                            case ConnectionState.ringingOnExt:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.ringingOnCO:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.connected:
                                break;
                            case ConnectionState.connectStarted:
                                break;
                        }
                    }
                    break;
                // A journal item on an endpoint with no connection creates an outgoing initiated
                // connection whose dialed holds the jrnl marker, for LasParameter to replace.
                case PhoneState.journalItemSelected:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                        {
                            return;
                        }
                        else
                        {
                            MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                            IPEndPoint r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 8000);
                            mconnection.rtpEndPointList.Add(r_ep);
                            mconnection.connectionState = ConnectionState.initiated;
                            mconnection.phoneState = PhoneState.onHook;
                            mconnection.callDir = MgcpConnection.CallDirection.outgoing;
                            mconnection.dialed = "jrnl";
                            VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                        }
                    }
                    break;
                // The speaker key creates a speaker-only connection when none exists. In the
                // initiated state it toggles: onHook or unknown becomes speakerOnly, offHook and
                // offHookAndSpeacker swap, and speakerOnly removes the connection.
                case PhoneState.spBtnPressed:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                        {
                            return;
                        }
                        else
                        {
                            MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                            IPEndPoint r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 8000);
                            mconnection.rtpEndPointList.Add(r_ep);
                            mconnection.connectionState = ConnectionState.initiated;
                            mconnection.phoneState = PhoneState.speakerOnly;
                            VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                        }
                    }
                    else
                    {
                        MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                        switch (mconnection.connectionState)
                        {
                            case ConnectionState.initiated:
                                switch (mconnection.phoneState)
                                {
                                    case PhoneState.onHook:
                                        mconnection.phoneState = PhoneState.speakerOnly;
                                        break;
                                    case PhoneState.unknown:
                                        mconnection.phoneState = PhoneState.speakerOnly;
                                        break;
                                    case PhoneState.offHook:
                                        mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                        break;
                                    case PhoneState.offHookAndSpeacker:
                                        mconnection.phoneState = PhoneState.offHook;
                                        break;
                                    case PhoneState.speakerOnly:
                                        mconnection.connectionState = ConnectionState.deleted;
                                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                        break;
                                }
                                break;
                            // In the originated state the same toggles apply, and speakerOnly or
                            // unknown removes the connection.
                            case ConnectionState.originated:
                                switch (mconnection.phoneState)
                                {
                                    case PhoneState.offHook:
                                        mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                        break;
                                    case PhoneState.offHookAndSpeacker:
                                        mconnection.phoneState = PhoneState.offHook;
                                        break;
                                    case PhoneState.speakerOnly:
                                        mconnection.connectionState = ConnectionState.deleted;
                                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                        break;
                                    case PhoneState.unknown:
                                        mconnection.connectionState = ConnectionState.deleted;
                                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                        break;
                                }
                                break;
                            // In the unavalable state, speakerOnly or unknown removes the
                            // connection and offHook adds the speaker.
                            case ConnectionState.unavalable:
                                if (mconnection.phoneState == PhoneState.speakerOnly || mconnection.phoneState == PhoneState.unknown)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                if (mconnection.phoneState == PhoneState.offHook)
                                    mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                break;
                            // The speaker key on a ringing connection answers it, just as going
                            // off hook does.
                            case ConnectionState.ringingOnExt:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.ringingOnCO:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.connected:
                                break;
                            case ConnectionState.connectStarted:
                                break;
                        }
                    }
                    break;
                // Same table as spBtnPressed, minus the onHook and unknown cases. Without a free
                // channel it breaks instead of returning, so the connection list is still printed.
                case PhoneState.spBtnPressedOffHook:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                        {
                            break;
                        }
                        else
                        {
                            MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                            IPEndPoint r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).SourceAddress, 8000);
                            mconnection.rtpEndPointList.Add(r_ep);
                            mconnection.connectionState = ConnectionState.initiated;
                            mconnection.phoneState = PhoneState.speakerOnly;
                            VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                        }
                    }
                    else
                    {
                        MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                        switch (mconnection.connectionState)
                        {
                            case ConnectionState.initiated:
                                switch (mconnection.phoneState)
                                {
                                    case PhoneState.offHook:
                                        mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                        break;
                                    case PhoneState.offHookAndSpeacker:
                                        mconnection.phoneState = PhoneState.offHook;
                                        break;
                                    case PhoneState.speakerOnly:
                                        mconnection.connectionState = ConnectionState.deleted;
                                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                        break;
                                }
                                break;
                            case ConnectionState.originated:
                                switch (mconnection.phoneState)
                                {
                                    case PhoneState.offHook:
                                        mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                        break;
                                    case PhoneState.offHookAndSpeacker:
                                        mconnection.phoneState = PhoneState.offHook;
                                        break;
                                    case PhoneState.speakerOnly:
                                        mconnection.connectionState = ConnectionState.deleted;
                                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                        break;
                                }
                                break;
                            case ConnectionState.unavalable:
                                if (mconnection.phoneState == PhoneState.speakerOnly)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                if (mconnection.phoneState == PhoneState.offHook)
                                    mconnection.phoneState = PhoneState.offHookAndSpeacker;
                                break;
                            case ConnectionState.ringingOnExt:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.ringingOnCO:
                                //Pickup
                                mconnection.connectionState = ConnectionState.connectStarted;
                                break;
                            case ConnectionState.connected:
                                break;
                            case ConnectionState.connectStarted:
                                break;
                        }
                    }
                    break;
                // On hook removes initiated, originated or unavalable connections held by the
                // handset alone. From offHookAndSpeacker it drops the handset, leaving
                // speakerOnly.
                case PhoneState.onHook:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        return;
                    }
                    else
                    {
                        MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                        switch (mconnection.connectionState)
                        {
                            case ConnectionState.initiated:
                                if (mconnection.phoneState == PhoneState.offHook)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                if (mconnection.phoneState == PhoneState.offHookAndSpeacker)
                                    mconnection.phoneState = PhoneState.speakerOnly;
                                break;
                            case ConnectionState.originated:
                                if (mconnection.phoneState == PhoneState.offHook)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                if (mconnection.phoneState == PhoneState.offHookAndSpeacker)
                                    mconnection.phoneState = PhoneState.speakerOnly;
                                break;
                            case ConnectionState.unavalable:
                                // In the unavalable state the speaker check runs first; once
                                // changed to speakerOnly, the offHook check below no longer
                                // matches.
                                if (mconnection.phoneState == PhoneState.offHookAndSpeacker)
                                    mconnection.phoneState = PhoneState.speakerOnly;
                                if (mconnection.phoneState == PhoneState.offHook)
                                {
                                    mconnection.connectionState = ConnectionState.deleted;
                                    VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                                }
                                break;
                            case ConnectionState.connected:
                                break;
                            case ConnectionState.connectStarted:
                                break;
                        }
                    }
                    break;
                case PhoneState.offHookAndSpeacker:
                    //connection can be made by speaker press only
                    break;
                case PhoneState.speakerOnly:
                    //connection can be made by speaker press only
                    break;
            }
            // Printed on every path except the early returns.
            PacketProcessing.PrintMgcpConnectionList();
        }

        /// <summary>
        /// Configurate settings for CTI-Initiated connection.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="command">Commands description object.</param>
        /// <param name="connState">Connection state.</param>
        private static void SetupCTI_InitiatedCall(UdpPacket udpPacket, MGCP_Command command, ConnectionState connState)
        {
            // pctl(03) on an endpoint with no connection creates an outgoing CTI-initiated one,
            // already in the handset-and-speaker state. CTI_Initiated makes CancelConnectionSetup
            // remove it on unavailable tones or pctl(00), and lets LcdpParameter take dialed from
            // display text.
            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
            {
                TcpConsole.WriteLine("\r\nCTI Initiation. Speacker goes ON by pctl(03) request.");
                // Without a free channel nothing is created.
                if (VoipRecLib.connectionsArray.GetAvailable() == -1) return;
                MgcpConnection mconnection = new MgcpConnection(command.endPoint);
                mconnection.connectionState = ConnectionState.initiated;
                mconnection.callDir = MgcpConnection.CallDirection.outgoing;
                mconnection.InitTime = PacketProcessing.captureTime;
                mconnection.CTI_Initiated = true;
                mconnection.phoneState = PhoneState.offHookAndSpeacker; // speaker + offhook state
                // The RTP endpoint uses the packet destination address on port 8000.
                IPEndPoint r_ep = new IPEndPoint(((IPPacket)udpPacket.ParentPacket).DestinationAddress, 8000);
                mconnection.rtpEndPointList.Add(r_ep);
                VoipRecLib.mgcpConnections.Add(mconnection.connectionID, mconnection);
                TcpConsole.WriteLine("\r\nCTI Initiated connection created for " + command.endPoint + ", Direction: " + mconnection.callDir);
            }
            else
            {
                TcpConsole.WriteLine("\r\nCTI Initiation. Speacker goes ON by pctl(03) request, but connection is already in list.");
            }
        }

        /// <summary>
        /// Change status to "Originated".
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="command">Commands description object.</param>
        private static void UpdateOriginatedConnection(UdpPacket udpPacket, MGCP_Command command)
        {
            // Only an initiated connection changes. Later tones on an originated or connected call
            // leave it as it is, and the log text mentions CTI whatever started the connection.
            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
            MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
            switch (mconnection.connectionState)
            {
                case ConnectionState.initiated:
                    mconnection.connectionState = ConnectionState.originated;
                    mconnection.callDir = MgcpConnection.CallDirection.outgoing;
                    TcpConsole.WriteLine("\r\nCTI Initiated connection for " + command.endPoint + " changed state to ORIGINATED");
                    break;
            }
            PacketProcessing.PrintMgcpConnectionList();
        }


        /// <summary>
        /// Change status to "Picking up".
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="command">Commands description object.</param>
        private static void UpdatePickUpConnection(UdpPacket udpPacket, MGCP_Command command)
        {
            // Only initiated connections become pickups, and IsPickedUp sends PostCRCX down its
            // picked-up path. The log line runs in every case.
            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
            MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
            switch (mconnection.connectionState)
            {
                case ConnectionState.initiated:
                    mconnection.connectionState = ConnectionState.pickup;
                    mconnection.callDir = MgcpConnection.CallDirection.incoming;
                    mconnection.IsPickedUp = true;
                    mconnection.Comment = "Picked up";
                    break;
            }
            TcpConsole.WriteLine("PICKING UP...");
            PacketProcessing.PrintMgcpConnectionList();
        }

        /// <summary>
        /// Configurate connection for incoming sound.
        /// </summary>
        /// <param name="udpPacket">Object UdpPacket from PacketDotNet.</param>
        /// <param name="phoneState">Object PhoneState from PhoneConsts.</param>
        /// <param name="command">Commands description object.</param>
        /// <param name="paramValueList">List of parameter object.</param>
        private static void SetUpAlertingConnection(UdpPacket udpPacket, PhoneState phoneState, MGCP_Command command, List<object> paramValueList)
        {
            // RQNT reaches this for ringing and ring-off signals.
            switch (phoneState)
            {
                // Extension ringing on an endpoint with no connection creates a new incoming
                // connection in ringingOnExt. GetCaller's result is split at ':' into caller and
                // callerName, so 100:Desk gives caller 100 and name Desk. An existing connection
                // is left unchanged.
                case PhoneState.ringOnExt:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                        {
                            return;
                        }
                        else
                        {
                            MgcpConnection mconnection = SetNewConnection(udpPacket, command, true);
                            mconnection.connectionState = ConnectionState.ringingOnExt;
                            mconnection.phoneState = PhoneState.ringOnExt;
                            mconnection.callDir = MgcpConnection.CallDirection.incoming;
                            string caller = GetCaller(paramValueList, mconnection);
                            if (!string.IsNullOrEmpty(caller))
                            {
                                mconnection.caller = caller.Split(':')[0];
                                if (caller.Split(':').Length > 1)
                                {
                                    mconnection.callerName = caller.Split(':')[1];
                                }
                            }
                        }
                    }
                    break;
                // CO ringing either creates a connection as in the extension case or converts an
                // existing one.
                case PhoneState.ringOnCo:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
                    {
                        if (VoipRecLib.connectionsArray.GetAvailable() == -1)
                        {
                            return;
                        }
                        else
                        {
                            TcpConsole.WriteLine("Setup new alerting connection for " + phoneState.ToString());
                            MgcpConnection mconnection = SetNewConnection(udpPacket, command, true);
                            mconnection.connectionState = ConnectionState.ringingOnCO;
                            mconnection.phoneState = PhoneState.ringOnCo;
                            mconnection.callDir = MgcpConnection.CallDirection.incoming;
                            string caller = GetCaller(paramValueList, mconnection);
                            if (!string.IsNullOrEmpty(caller))
                            {
                                mconnection.caller = caller.Split(':')[0];
                                if (caller.Split(':').Length > 1)
                                {
                                    mconnection.callerName = caller.Split(':')[1];
                                }
                            }
                        }
                    }
                    else
                    {
                        MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
                        // When extension ringing turns into CO ringing, caller is set to the las
                        // marker, so LcdpParameter takes the caller from the next display text
                        // while the call is ringing.
                        if (mconnection.connectionState == ConnectionState.ringingOnExt)
                        {
                            mconnection.caller = "las";
                            mconnection.connectionState = ConnectionState.ringingOnCO;
                        }

                        // An initiated connection starts ringing as a CO call.
                        if (mconnection.connectionState == ConnectionState.initiated)
                        {
                            mconnection.connectionState = ConnectionState.ringingOnCO;
                        }
                    }
                    break;
                // Ring-off acts only on connections still in a ringing state; answered ones are
                // unaffected.
                case PhoneState.ringOff:
                    if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
                    MgcpConnection ringingConnection = VoipRecLib.mgcpConnections[command.endPoint];
                    switch (ringingConnection.connectionState)
                    {
                        case ConnectionState.ringingOnExt:
                            RingOff(ringingConnection);
                            break;
                        case ConnectionState.ringingOnCO:
                            RingOff(ringingConnection);
                            break;
                    }
                    break;


            }
        }

        /// <summary>
        /// Records the intercom key on an existing connection. The pctl(00) branch of RQNT reads
        /// this flag once and resets it to none instead of cancelling the connection.
        /// </summary>
        private static void CheckRecall(UdpPacket udpPacket, PhoneState phoneState, MGCP_Command command)
        {
            if(VoipRecLib.mgcpConnections.ContainsKey(command.endPoint))
            {
                VoipRecLib.mgcpConnections[command.endPoint].PressedKeys.LastKeyPressed = KeysStatesTones.Keys.fk0a05;
            }
        }

        /// <summary>
        /// Configurate connection settings to "Ring off" state - after receive parameters ring(000000).
        /// </summary>
        /// <param name="mconnection">Object MgcpConnection.</param>
        private static void RingOff(MgcpConnection mconnection)
        {

            // The outcome depends on the phone state. onHook or unknown removes the connection
            // without an event, offHookAndSpeacker drops to speakerOnly, ringOnCo or ringOnExt (as
            // set by SetUpAlertingConnection) fires call idle and removes it, and offHookByCOkey
            // keeps it. The checks run in sequence against the same object.
            if (mconnection.phoneState == PhoneState.onHook)
            {
                mconnection.connectionState = ConnectionState.deleted;
                VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
            }
            if (mconnection.phoneState == PhoneState.unknown)
            {
                mconnection.connectionState = ConnectionState.deleted;
                VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
            }
            if (mconnection.phoneState == PhoneState.offHookAndSpeacker)
            {
                mconnection.phoneState = PhoneState.speakerOnly;
            }
            if (mconnection.phoneState == PhoneState.ringOnCo)
            {
                CancelAlertingConnection(mconnection);
            }
            if (mconnection.phoneState == PhoneState.ringOnExt)
            {
                CancelAlertingConnection(mconnection);
            }

            if (mconnection.phoneState == PhoneState.offHookByCOkey)
            {

            }
        }
        
        /// <summary>
        /// Cancel ringing action.
        /// </summary>
        /// <param name="mconnection">Object MgcpConnection.</param>
        private static void CancelAlertingConnection(MgcpConnection mconnection)
        {
            // Every value for the idle event is read from the dictionary before the Remove at the
            // end, so the removal must stay last.
            mconnection.connectionState = ConnectionState.deleted;
            int chNr = VoipRecLib.mgcpConnections[mconnection.connectionID].chnIndex;
            // The reason code is the first word of reason, so "12 text" gives 12. When reason is
            // null the whole expression is null, and Convert.ToInt16 of a null string gives 0.
            VoipRecLib.On_EvtCallIdle(
                      chNr,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].protocol,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].CallerIP?.ToString(),
                      VoipRecLib.mgcpConnections[mconnection.connectionID]?.CallerID,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].CalleeIP?.ToString(),
                      VoipRecLib.mgcpConnections[mconnection.connectionID]?.CalleeID,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].InitTime,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].ConnectTime,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].EndTime,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].connectionID,
                      VoipRecLib.audioFolder + "\\" + VoipRecLib.mgcpConnections[mconnection.connectionID].audioFileName,
                      (int)VoipRecLib.mgcpConnections[mconnection.connectionID].callDir,
                      Convert.ToInt16(VoipRecLib.mgcpConnections[mconnection.connectionID].reason?.Split(' ')[0]),
                      1,
                      VoipRecLib.mgcpConnections[mconnection.connectionID].receivedDTMFstring
                      );

            VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
        }

        /// <summary>
        /// Get a caller number from hex parameter.
        /// </summary>
        /// <param name="paramValueList">Context of paramValueList from command.</param>
        /// <param name="mconnection">Mgcp connection</param>
        /// <returns>String value of a caller number.</returns>
        private static string GetCaller(List<object> paramValueList, MgcpConnection mconnection)
        {
            // Returns a result from the first lcdp(2 value in the list, or null when the list has
            // none. It decodes the same way as RQNT, through LanguageParser and a local builder
            // that leaves the shared sb field alone, and it has no exception handling of its own.
            foreach (SignalRequestParameter parValue in paramValueList)
            {
                if (parValue.paramValue.Contains("lcdp("+ "2"))
                {
                    //define a caller
                    string len = parValue.paramValue.Substring(parValue.paramValue.IndexOf('('), parValue.paramValue.IndexOf(')') - parValue.paramValue.IndexOf('(')).Remove(0, 7);
                    int l = 16 * int.Parse(len[0].ToString(), System.Globalization.NumberStyles.HexNumber) + int.Parse(len[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                    string hexPayload = len.Remove(0, 2);
                    StringBuilder sb = new StringBuilder();
                    for (int x = 0; x < ((2 * l) - 1) && x + 1 < hexPayload.Length; x += 2)
                    {
                        string s = hexPayload.Substring(x, 2);
                        uint h = Convert.ToUInt32(s, 16);
                        char c = LanguageParser.ParseChar(h);

                        sb.Append(c);
                    }
                    // Decoded text is split at line feeds to tell the single-line and multi-line
                    // display layouts apart.
                    string content = sb.ToString();

                    //there we have more than one string as a caller
                    if (content.Split('\n').Length > 1)
                    {
                        string strdbg = string.Empty;
                        foreach (var x in content.Split('\n'))
                        {
                            strdbg += x + "\r\n";
                        }
                        TcpConsole.WriteLine("Debug Display Strings at GetCaller Method:\r\n" + strdbg);
                        // For multi-line text, a non-empty third line gives first:third. Lines
                        // Desk, x and 100 give Desk:100, which SetUpAlertingConnection splits into
                        // caller Desk and name 100.
                        if (!string.IsNullOrEmpty(content.Split('\n')[2]))
                        {
                            TcpConsole.WriteLine("1. GetCaller Result:\r\n" + content.Split('\n')[2] +":"+ content.Split('\n')[0]);
                            return content.Split('\n')[0] + ":" + content.Split('\n')[2];
                        }
                        else if (content.Contains('\b'))
                        {
                            // Otherwise, when the text contains a backspace character, the first
                            // line is split there into <first>second. Without one, or with nothing
                            // after it, the first line alone is returned.
                            if (content.Split('\n')[0].Split('\b').Length > 1)
                            {
                                TcpConsole.WriteLine("2. GetCaller Result:\r\n<" + content.Split('\n')[0].Split('\b')[0] + ">" + content.Split('\n')[0].Split('\b')[1]);
                                return "<" + content.Split('\n')[0].Split('\b')[0] + ">" + content.Split('\n')[0].Split('\b')[1];
                            }
                            else
                            {
                                TcpConsole.WriteLine("3. GetCaller Result:\r\n" + content.Split('\n')[0]);
                                return content.Split('\n')[0];
                            }
                        }
                        else
                        {
                            TcpConsole.WriteLine("4. GetCaller Result:\r\n" + content.Split('\n')[0]);
                            return content.Split('\n')[0];
                        }
                    }
                    else
                    {
                        // Single-line text is returned whole.
                        TcpConsole.WriteLine("GetCaller Result:\r\n" + content.Split('\n')[0]);
                        return sb.ToString().Split('\n')[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Cancel connection setup.
        /// </summary>
        /// <param name="udpPacket">UdpPacket object.</param>
        /// <param name="command">Command description object.</param>
        /// <param name="connectionState">New state of the connection.</param>
        private static void CancelConnectionSetup(UdpPacket udpPacket, MGCP_Command command, ConnectionState connectionState)
        {
            // Results by state: initiated removes CTI-initiated connections and, for an
            // unavailable request, marks the object unavalable, even one just removed. originated
            // removes only CTI-initiated connections. unavalable is removed by an idle request.
            // connectedModified and all other states are untouched.
            if (!VoipRecLib.mgcpConnections.ContainsKey(command.endPoint)) return;
            MgcpConnection mconnection = VoipRecLib.mgcpConnections[command.endPoint];
            switch (mconnection.connectionState)
            {
                case ConnectionState.initiated:
                    if (mconnection.CTI_Initiated)
                    {
                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                        TcpConsole.WriteLine("\r\nCTI Initiation. Connection removed at INITIATED state.");
                    }
                    if (connectionState == ConnectionState.unavalable) 
                        mconnection.connectionState = ConnectionState.unavalable;

                    break;
                case ConnectionState.originated:
                    if (mconnection.CTI_Initiated)
                    {
                        VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
                        TcpConsole.WriteLine("\r\nCTI Initiation. Connection removed at ORIGINATED state.");
                    }

                    break;
                case ConnectionState.unavalable:
                    if (connectionState == ConnectionState.idle) VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);

                    break;
                case ConnectionState.connectedModified:

                    break;
            }
            PacketProcessing.PrintMgcpConnectionList();
        }
    }
}
