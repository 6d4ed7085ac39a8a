/*
 * Finishes a recorded call: the channel's WAV is optionally re-encoded to MP3 through LAME or to
 * GSM 6.10 through an ACM conversion stream, a row describing the call is inserted into the SQLite
 * records table, and a completion event fires after any e-mail notification is queued. Each public
 * conversion entry point runs the same order: encode, insert the row while the original WAV still
 * exists, delete the WAV, copy the compressed file back under the WAV name, then notify.
 * GetRecordsQty and RemoveExpiredSoundFiles both rebuild the shared static connection string from
 * the records path. RemoveExpiredSoundFiles purges old recordings and capture files, marking their
 * rows.
 */
using BradaTro.TCP;
using BradaTro.TCP.TcpConsole;
using NAudio.Lame;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BradaTro.Log;
using System.Linq;
using System.Data.SQLite;
using VRL;

namespace SIP_Recorder
{       
        /// <summary>
        /// Stateless helper: every working member is static, so instances exist only to satisfy
        /// IDisposable.
        /// </summary>
        public class AudioConvertion : IDisposable
        {
                /// <summary>
                /// Set by GetRecordsQty and RemoveExpiredSoundFiles. RecordCallIntoDB opens the
                /// recorder's own connection string, set when RunRecorder reads the records table.
                /// </summary>
                private static  string connectionString;
                /// <summary>
                /// Keeps the recording as uncompressed WAV; it only writes the database row and
                /// then raises the completion notification.
                /// </summary>
                public static void SimpleWave(string waveFileName, string protocol, VR2Channel chan, RecSettings settings, TimeSpan wavTotalTime)
                {         
                        RecordCallIntoDB(protocol, chan, settings, wavTotalTime);
                        On_AudioConvertedEvent(chan, chan.ChanIndex, settings);
                }

                /// <summary>
                /// Encodes waveFileName + ".wav" to MP3 at bitRate kbps, then leaves MP3 data under
                /// the original ".wav" name. For example "rec1.wav" is encoded to "rec1.mp3", the
                /// WAV is deleted, "rec1.mp3" is copied to "rec1.wav" and the ".mp3" copy is
                /// removed.
                /// </summary>
                public static void WaveToMP3(string waveFileName, string protocol,  VR2Channel chan, RecSettings settings, TimeSpan wavTotalTime, int bitRate = 128)
                {
                        DateTime start_time = DateTime.Now;
                        string mp3FileName = waveFileName + ".mp3";
                        // The reader and writer are disposed before the file moves below, so
                        // neither file is still held open when it is deleted.
                        using ( var reader = new WaveFileReader(waveFileName + ".wav"))
                        {
                                using (var writer = new LameMP3FileWriter(mp3FileName, reader.WaveFormat, bitRate))
                                        reader.CopyTo(writer);
                        }
                        // The row is written before the original WAV is deleted, so the
                        // file-existence and size checks in RecordCallIntoDB still see a real
                        // file.
                        RecordCallIntoDB(protocol, chan, settings, wavTotalTime);
                        File.Delete(waveFileName + ".wav");
                        // Replace turns the ".mp3" name back into the ".wav" name, so later
                        // readers and the e-mail attachment find the compressed audio under the
                        // usual extension.
                        File.Copy(mp3FileName, mp3FileName.Replace(".mp3", ".wav"));
                        File.Delete(mp3FileName);
                        On_AudioConvertedEvent(chan, chan.ChanIndex, settings);
                }
                /// <summary>
                /// Same sequence as WaveToMP3, but the audio is converted to GSM 6.10 and written
                /// in a WAV container, then stored back under the ".wav" name.
                /// </summary>
                public static void WaveToGsm(string waveFileName, string protocol, VR2Channel chan, RecSettings settings, TimeSpan wavTotalTime, int bitRate = 128)
                {
                        var gsmFileName = waveFileName + ".gsm";
                        using (var reader = new WaveFileReader(waveFileName + ".wav"))
                        {
                                // Gsm610WaveFormat describes the target;
                                // WaveFormatConversionStream does the resampling and encoding,
                                // which requires a codec that accepts the source format.
                                var outFormat = new Gsm610WaveFormat();
                                using (var convStream = new WaveFormatConversionStream(outFormat, reader))
                                        WaveFileWriter.CreateWaveFile(gsmFileName, convStream);
                        }

                        RecordCallIntoDB(protocol, chan, settings, wavTotalTime);
                        File.Delete(waveFileName + ".wav");
                        File.Copy(gsmFileName, gsmFileName.Replace(".gsm", ".wav"));
                        File.Delete(gsmFileName);
                        On_AudioConvertedEvent(chan, chan.ChanIndex, settings);
                }

		/// <summary>
		/// Builds and runs Recorder.InsertCommand for one finished channel, normalises MGCP caller
		/// and dialed-number strings on the channel, then reports DatabaseRecordComplete with the
		/// new total row count. Any failure inside the insert is logged, and the completion event
		/// is still raised.
		/// </summary>
		private static void RecordCallIntoDB(string protocol, VR2Channel chan, RecSettings settings, TimeSpan wavTotalTime)
		{
                        // Without an audio file name there is no record ID, so nothing is inserted
                        // and no completion event is raised.
                        if (String.IsNullOrWhiteSpace(chan.AudioFile))
                        {
                                TcpConsole.WriteLine("\r\nProtocol: " + protocol + "\r\nAudio File Name is empty for channel " + chan.ChanIndex + " : " + chan.UniqueID);
                                Recorder.OnError("Audio File Name is empty for channel " + chan.ChanIndex);
                                return;
                        }
                        long records_qty = -1;
                        using (SQLiteConnection records_db_connection = new SQLiteConnection(Recorder.connectionString))
                        {
                                SQLiteCommand command = new SQLiteCommand(Recorder.InsertCommand, records_db_connection);
                                try
                                {
                                        // The row ID is the audio file name without extension;
                                        // RemoveExpiredSoundFiles relies on this to match files
                                        // back to rows.
                                        command.Parameters.Add(new SQLiteParameter("@ID", Path.GetFileNameWithoutExtension(chan.AudioFile)));
                                        command.Parameters.Add(new SQLiteParameter("@PORT_ID", chan.PORT_ID));
                                        // The comment column gets the protocol prefixed either to
                                        // the channel comment or, when there is none, to the
                                        // dialed DTMF digits if any.
                                        if (!String.IsNullOrEmpty(chan.COMMENT))
                                            command.Parameters.Add(new SQLiteParameter("@COMMENT", chan.protocol + ". " + chan.COMMENT));
                                        else
                                            command.Parameters.Add(new SQLiteParameter("@COMMENT", chan.protocol + (String.IsNullOrEmpty(chan.DTMFStr) ? "" : ". DTMF dialed: " + chan.DTMFStr)));
                                        // A missing or tiny audio file still produces a row, but
                                        // its comment is overwritten and its port ID is shifted
                                        // down by 1000, e.g. port 1005 is stored as 5.
                                        if (!File.Exists(chan.AudioFile + ".wav"))
                                        {
                                                command.Parameters["@COMMENT"].Value = "No Audio File (P2P traffic?)";
                                                command.Parameters["@PORT_ID"].Value = chan.PORT_ID - 1000;
                                                Recorder.OnError("No Audio File (P2P traffic?)" + chan.ChanIndex);
                                        }
                                        else //too small files might be considered as incorrect. However they should be saved
                                        {
                                            FileInfo fi = new FileInfo(chan.AudioFile + ".wav");
                                            // Files under 500 bytes are treated as having no
                                            // usable audio but are kept and saved like the rest.
                                            if (fi.Length < 500)
                                            {
                                                command.Parameters["@COMMENT"].Value = "Audio file length to short.";
                                                command.Parameters["@PORT_ID"].Value = chan.PORT_ID - 1000;
                                                Recorder.OnError("Audio file length to short." + chan.ChanIndex);
                                            }
                                        }
       					// Date and time go into separate integer columns using the packed layout
       					// of DateTimeToInt.
       					command.Parameters.Add(new SQLiteParameter("@DATE", DateTimeToInt(chan.InitTime)[0]));
        				command.Parameters.Add(new SQLiteParameter("@TIME", DateTimeToInt(chan.InitTime)[1]));
                                        // Ring time is milliseconds from InitTime to ConnectTime,
                                        // rounded to an int; a span too large for an int throws
                                        // and lands in the catch below.
                                        command.Parameters.Add(new SQLiteParameter("@RINGTIME", Convert.ToInt32((chan.ConnectTime - chan.InitTime).TotalMilliseconds))); 
                                        // Licensed builds store the measured WAV length; otherwise
                                        // the duration is the ConnectTime-to-EndTime span.
                                        if (VRL.VoipRecLib.IsLicensed)			
                                                command.Parameters.Add(new SQLiteParameter("@DURATION", wavTotalTime.TotalMilliseconds));
                                        else					
                                                command.Parameters.Add(new SQLiteParameter("@DURATION", (chan.EndTime - chan.ConnectTime).TotalMilliseconds));
        				command.Parameters.Add(new SQLiteParameter("@DIRECTION", chan.DIRECTION));
                                        if (chan.protocol == "MGCP" && chan.CALLER_ID.Split(':').Length > 1)
                                        {//MGCP:INFO
                                                // Tabs are removed before splitting so the keyword
                                                // checks see the text right after the colon.
                                                string cidIn = chan.CALLER_ID.Replace("\t", String.Empty);

                                                // Each keyword is checked in Latin spelling and in
                                                // two spellings that use Cyrillic letters.
                                                if (cidIn.Split(':')[1].TrimStart(' ').StartsWith("IHФO") || cidIn.Split(':')[1].TrimStart(' ').StartsWith("ИHФO") || cidIn.Split(':')[1].TrimStart(' ').StartsWith("INFO"))
                                                {
                                                        chan.CALLER_ID = cidIn.Split(':')[0];
                                                }
                                                else
                                                if (cidIn.Split(':')[1].TrimStart(' ').StartsWith("ЛИHИЯ") || cidIn.Split(':')[1].TrimStart(' ').StartsWith("ЛIHIЯ") || cidIn.Split(':')[1].TrimStart(' ').StartsWith("LINE"))
                                                {
                                                        if (cidIn.Split(':')[1].TrimStart(' ').Split(' ').Length > 1)
                                                        {
                                                                int line;
                                                                // If the trunk text is not a number, TryParse leaves
                                                                // line at 0, so TRUNK becomes 0 rather than staying
                                                                // -1.
                                                                Int32.TryParse(cidIn.Split(':')[1].TrimStart(' ').Split(' ')[1].Split(':')[0], out line);
                                                                chan.TRUNK = line;
                                                        }
                                                        chan.CALLER_ID = cidIn.Split(':')[0];
                                                }
                                                else
                                                        chan.CALLER_ID = cidIn.Split(':')[0];
                                        }
        				command.Parameters.Add(new SQLiteParameter("@CALLER_ID", chan.CALLER_ID));
        				command.Parameters.Add(new SQLiteParameter("@CALLER_NAME", chan.CALLER_NAME));

                                        // Only an INFO-style suffix is removed here; the check is
                                        // on the raw text after the colon, with no trimming of
                                        // leading spaces.
                                        if (chan.protocol == "MGCP" && chan.DIALED_NUMBER?.Split(':').Length > 1)
                                        {
                                                if (chan.DIALED_NUMBER.Split(':')[1].StartsWith("IHФO") || chan.DIALED_NUMBER.Split(':')[1].StartsWith("ИHФO") || chan.DIALED_NUMBER.Split(':')[1].StartsWith("INF"))
                                                        chan.DIALED_NUMBER = chan.DIALED_NUMBER.Split(':')[0];
                                        }

                                        // Handles a multi-line MGCP dialed number. For "123:\nLINE
                                        // 5:1" the second line yields trunk 5 and the number
                                        // becomes "123". The colon check above leaves this string
                                        // alone because its text after the first colon starts with
                                        // a newline.
                                        if (chan.protocol == "MGCP" && chan.DIALED_NUMBER?.Split('\n').Length > 1)
                                        {//00:54544	Линия 02:01:3	Линия 02:01:3
                                                chan.DIALED_NUMBER = chan.DIALED_NUMBER.Replace("\t", String.Empty);
                                                if (chan.DIALED_NUMBER.Split('\n')[1].StartsWith("ЛИHИЯ") || chan.DIALED_NUMBER.Split('\n')[1].StartsWith("ЛIHIЯ") || chan.DIALED_NUMBER.Split('\n')[1].StartsWith("LINE"))
                                                {
                                                        if (chan.DIALED_NUMBER.Split('\n')[1].Split(' ').Length > 1)
                                                        {
                                                                int line;
                                                                Int32.TryParse(chan.DIALED_NUMBER.Split('\n')[1].Split(' ')[1].Split(':')[0], out line);
                                                                chan.TRUNK = line;
                                                        }
                                                        chan.DIALED_NUMBER = chan.DIALED_NUMBER.Split('\n')[0].TrimEnd(':');
                                                }
                                        }
                                        // Trailing colons are stripped for every protocol; a null
                                        // dialed number stays null.
                                        chan.DIALED_NUMBER = chan.DIALED_NUMBER?.TrimEnd(':');
                                        command.Parameters.Add(new SQLiteParameter("@DIALED_NUMBER", chan.DIALED_NUMBER));
                                        command.Parameters.Add(new SQLiteParameter("@PORT_LABEL", chan.LABEL));
                                        // A null extension is stored as an empty string, and a
                                        // trailing comma list separator is dropped.
                                        command.Parameters.Add(new SQLiteParameter("@EXT", chan.EXT == null ? "" : chan.EXT.TrimEnd(',')));
                                        
                                        // -1 is the channel's "no trunk" value and is written as
                                        // SQL NULL.
                                        if (chan.TRUNK != -1)
                                            command.Parameters.Add(new SQLiteParameter("@TRUNK", chan.TRUNK));
                                        else command.Parameters.Add(new SQLiteParameter("@TRUNK", DBNull.Value));

                                        command.Parameters.Add(new SQLiteParameter("@PARENT_CALL", Convert.ToInt32(chan.ParentCall)));
        				command.Parameters.Add(new SQLiteParameter("@CONVERSATION_START", chan.ConversationStart));
        				// These columns are not known when the call is saved and are filled with
        				// NULL.
        				command.Parameters.Add(new SQLiteParameter("@DISCONNECT", DBNull.Value));
        				command.Parameters.Add(new SQLiteParameter("@CAUSE", DBNull.Value));
        				command.Parameters.Add(new SQLiteParameter("@PLAYED", DBNull.Value));
        				command.Parameters.Add(new SQLiteParameter("@FAXCALL", DBNull.Value));
        				command.Parameters.Add(new SQLiteParameter("@ARCHIVED", DBNull.Value));

					// The connection is opened only after all parameters are built, so parameter
					// errors never leave an open connection behind.
					records_db_connection.Open();
					command.ExecuteNonQuery();
					command.Dispose();
					// GetRecordsQty opens a separate connection and also rewrites the static
					// connection string.
					records_qty = GetRecordsQty(settings);
				}
				catch (Exception e)
				{       
					// The count is the last step in the try block, so whenever this catch runs the
					// logged quantity is still -1.
					LogUtils.WriteLog("Records to DB failed: ", records_qty + "\r\n" + e.Message + "\r\n" + e.StackTrace, true, "checkRecords.txt");
				}
			}
                        string s64 = String.Empty;
                        chan.s64 = s64;

                        // Raised after both success and failure; a records quantity of -1 tells
                        // listeners that the row count is unknown.
                        Recorder.On_EvtNewCallDetails(SipStates.DatabaseRecordComplete, chan.ChanIndex,
                                protocol, chan.CallerIP, chan.CallerID, chan.CalleeIP, chan.CalleeID, chan.UniqueID, chan.AudioFile, chan.s64, chan.DIRECTION, chan.DTMFStr, records_qty, DateTime.Now);
                }
		/// <summary>
		/// Returns the number of rows in the records table, or -1 when the database file is
		/// missing, the connection is not open, the query returns no rows, or reading fails.
		/// </summary>
		public static long GetRecordsQty(RecSettings settings)
		{
			long records_qty = -1;
			String temp = "";
			if (!File.Exists(settings.records_path))
			{
				Recorder.OnError("Records DB file not found");
				return -1;
			}
			else
			{
				temp = settings.records_path;
				// A path starting with two backslashes gets two more prepended, so
				// "\\host\share\db" becomes "\\\\host\share\db" in the Data Source.
				connectionString = "Data Source = " + (temp.StartsWith("\\\\") ? "\\\\" + temp : temp) + ";Version = 3;Password=";
			}
			string query = "SELECT Count(*) FROM records";
			using (SQLiteConnection c = new SQLiteConnection(connectionString))
			{
				// Open is outside the try below, so a failure to open propagates to the caller
				// instead of returning -1.
				c.Open();
				if (c.State == System.Data.ConnectionState.Open)
				{
					using (SQLiteCommand command = new SQLiteCommand(query, c))
					{
						using (SQLiteDataReader rdr = command.ExecuteReader())
						{
							try
							{
								if (rdr.HasRows)
								{
									rdr.Read();
									records_qty = rdr.GetInt64(0);
									return records_qty;
								}
							}
							catch (Exception exc)
							{
								Recorder.OnError("SQLite Error : Getting Calls Qty: " + exc.Message);
								return records_qty;
							}
							return records_qty;
						}
					}
				}
				else
				{
					Recorder.OnError("SQLite Error : Can' open connection using connection string:\r\n" + connectionString);
					return records_qty;
				}
			}
		}

		/// <summary>
		/// Packs a date into one int as year·512 + month·32 + day, and a time as hour·4096 +
		/// minute·64 + second. Day and seconds get the low bits, e.g. month 12, day 31 adds 384 +
		/// 31 = 415, and 13:45:30 gives 53248 + 2880 + 30 = 56158.
		/// </summary>
		private static int[] DateTimeToInt(DateTime datetime)
		{
			int[] datetime_in7bytes = new int[2];
			datetime_in7bytes[0] = (datetime.Year << 9) + (datetime.Month << 5) + datetime.Day;
			datetime_in7bytes[1] = (datetime.Hour << 12) + (datetime.Minute << 6) + datetime.Second;
			return datetime_in7bytes;
		}

		/// <summary>
		/// Deletes ".wav" and ".pcap" files older than lastDateTime from the folder that holds the
		/// records database, and returns the number of WAV files handled. The directory search is
		/// not recursive.
		/// </summary>
		public static int RemoveExpiredSoundFiles(DateTime lastDateTime, RecSettings settings)
		{
			int deletedFilesQty = 0;
			
			string[] calls;
			string[] channels;
			string temp = settings.records_path;
			// Unlike GetRecordsQty, the database file is not checked for existence before the
			// connection string is rebuilt.
			connectionString = "Data Source = " + (temp.StartsWith("\\\\") ? "\\\\" + temp : temp) + ";Version = 3;Password=";

			// Because converted MP3 and GSM audio are stored under ".wav" names, this pattern also
			// catches compressed recordings.
			calls = Directory.GetFiles(Path.GetDirectoryName(settings.records_path), "*.wav");
			channels = Directory.GetFiles(Path.GetDirectoryName(settings.records_path), "*.pcap");

			using (SQLiteConnection recorder_sqlite_db_connection = new SQLiteConnection(connectionString))
			{
				recorder_sqlite_db_connection.Open();
				for (int i = 0; i < calls.Length; i++)
				{
					FileInfo fi = new FileInfo(calls[i]);

					// Age is judged by file creation time, not by the call date stored in the
					// database.
					if (fi.CreationTime < lastDateTime)
					{
						string query = "UPDATE RECORDS SET comment  = 'Expired Audio File has been deleted' WHERE ID = @ID";
						using (SQLiteCommand command = new SQLiteCommand(recorder_sqlite_db_connection)) {
                            command.CommandText = query;
                            // Matches the row by file name without extension, the same value used
                            // as the ID on insert. The counter rises even if no row matched.
                            command.Parameters.Add(new SQLiteParameter("@ID", Path.GetFileNameWithoutExtension(calls[i])));
                            command.ExecuteNonQuery();
						    deletedFilesQty++;
				        }

						// The file is deleted only after its row is updated, so a failed update
						// leaves the file in place.
						File.Delete(calls[i]);
					}
				}
			}
			// Capture files are deleted without any database change and are not included in the
			// returned count.
			for (int i = 0; i < channels.Length; i++)
			{
				FileInfo fi = new FileInfo(channels[i]);

				if (fi.CreationTime < lastDateTime)
					File.Delete(channels[i]);
			}

			return deletedFilesQty;
		}
		/// <summary>
		/// Raised with the channel index once a recording is fully stored and any e-mail has been
		/// queued.
		/// </summary>
		public static event AudioConverted AudioConvertedEvent;
		/// <summary>
		/// Reloads settings.xml from the application folder on every call, so edits to notification
		/// settings take effect without a restart. The settings passed in are used only when
		/// deserialization yields nothing.
		/// </summary>
		private static void On_AudioConvertedEvent(VR2Channel chan, int chanIndex, RecSettings settings)
		{
			RecSettings onLineSettings;
                        using (CfgManager cfgmanager = new CfgManager(AppDomain.CurrentDomain.BaseDirectory + "settings.xml"))
                        {
				cfgmanager.DeserializeSettings();
				if (cfgmanager.settings != null)
                                {
					onLineSettings = cfgmanager.settings;
                                }
                                else
                                {
                                        onLineSettings = settings;
                                }
                        }
			// Mail is considered only for calls whose connected time is strictly longer than
			// minimumCallDuration seconds.
			if (onLineSettings.sendEmailRecordNotifications && (chan.EndTime - chan.ConnectTime) > TimeSpan.FromSeconds(onLineSettings.minimumCallDuration))
			{
				CheckEmailDelivery(chan, onLineSettings);
					
			}
 			TcpConsole.WriteLine("Record Finally Completed.");
                        if (AudioConvertedEvent != null) AudioConvertedEvent.Invoke(chanIndex);
		}
		/// <summary>
		/// Does not send mail itself. It resolves the recipients, builds the message, and queues a
		/// SendRecordAction carrying those arguments in PlanedActions.ActionList.
		/// </summary>
		public static void CheckEmailDelivery(VR2Channel chan, RecSettings onLineSettings)
		{
			if (onLineSettings.usersMailList.Count > 0)
			{
				// Recipients are filtered from the user list using the call's time, extension,
				// numbers and direction; an empty result queues nothing.
				List<string> emailList = Mailer.PopulateEmailAddresses(onLineSettings, chan.ConnectTime, chan.EXT, chan.CALLER_ID, chan.DIALED_NUMBER, chan.DIRECTION);
				if (emailList.Count == 0)
				{
					TcpConsole.WriteLine("\r\nEmail addresses list is empty");
				}
				else
				{
					// The attachment is the ".wav" path, which after conversion holds the MP3 or
					// GSM data. The new GUID is shared by the mail arguments and the queued action
					// so the two can be matched.
					MailArguments mArgs = new MailArguments { attachmentPath = chan.AudioFile + ".wav", emailDestinations = emailList.ToArray(),
						subj = "New Record " + chan.EXT + " " + chan.DIALED_NUMBER + " " + chan.CALLER_ID + " " + ((Directions)chan.DIRECTION).ToString() + " " + chan.ConnectTime.ToString(),
						fromDisplayName = "notifier@recorder.example",
						body = "New conversation record.\r\nExtension: " + chan.EXT + " \r\nDialed Number:" + chan.DIALED_NUMBER + " \r\nCaller ID: " + chan.CALLER_ID + " \r\nDirection: " + ((Directions)chan.DIRECTION).ToString() + " \r\nDuration:" + (chan.EndTime - chan.ConnectTime).ToString(),
						smtp_local = false, id = Guid.NewGuid()
					};

					// Queueing depends on Recorder.planedActions having been created; otherwise
					// the message is dropped with a console note.
					if (Recorder.planedActions != null)
					{
						PlanedActions.ActionList.Add(new P_Action()
						{
							ActionName = "SendRecordAction",
							id = mArgs.id,
							ActionStartTime = DateTime.Now,
							IsCompleted = false,
							InProgress = false,
							ActionArgument = new ActionArguments() { ActionArgument = mArgs, actionType = ActionTypes.sendRecordByEmail }
						});
						TcpConsole.WriteLine("\r\nNew mail action added to planned action list.\r\nID: " + mArgs.id.ToString());
					}
					else
					{
						TcpConsole.WriteLine("\r\nPlanned Actions ain't initialized");
					}
				}
			}
			else
			{
				TcpConsole.WriteLine("\r\nEmail delivery isn't activated.");
			}

		}
		/// <summary>
		/// Nothing to release: the class holds no instance state.
		/// </summary>
		public void Dispose()
		{

		}
		~AudioConvertion()
		{ Dispose(); }
        }
}
