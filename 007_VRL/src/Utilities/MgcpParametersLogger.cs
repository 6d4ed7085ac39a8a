using System;
using System.Text;
using BradaTro.Log;

namespace VRL.Utilities
{
    /// <summary>
    /// Result of ParseLCDP: the display text of an lcdp(2…) signal.
    /// </summary>
    public class LcdpParserResult
    {
        /// <summary>The decoded display lines, separated by '\n' (for example "5551234\nAlice").</summary>
        public string Phone;
        /// <summary>The five characters between "lcdp(2" and the two length digits.</summary>
        public string TrunkNr;
    }

    /// <summary>
    /// Logging and decoding of the display signals (lcdp/las) that RQNT carries.
    /// </summary>
    public static class MgcpParametersLogger
    {
        /// <summary>Appends a raw lcdp/las signal of an endpoint to lcdpParameters.txt in the log folder.</summary>
        public static void WriteLog(string paramValue, string endpoint)
        {
            LogUtils.WriteLog(endpoint + " (" + VoipRecLib.GetExtByMac(endpoint) + ")", paramValue, true, VoipRecLib.logPath + @"\" + "lcdpParameters.txt");
        }

        /// <summary>
        /// Decodes an "lcdp(2…)" signal laid out as the RQNT handler reads it: after '(' six
        /// characters ("2" and the field), two hex digits with the text length, then the text as
        /// hex pairs. Null for any other signal or one that does not decode.
        /// </summary>
        public static LcdpParserResult ParseLCDP(string rawSignal)
        {
            if (rawSignal == null || !rawSignal.StartsWith("lcdp(2") || rawSignal.IndexOf(')') < 0)
                return null;
            try
            {
                string inner = rawSignal.Substring(rawSignal.IndexOf('(') + 1, rawSignal.IndexOf(')') - rawSignal.IndexOf('(') - 1);
                int len = Convert.ToInt32(inner.Substring(6, 2), 16);
                string hex = inner.Substring(8);
                StringBuilder sb = new StringBuilder();
                for (int x = 0; x < 2 * len && x + 1 < hex.Length; x += 2)
                    sb.Append(LanguageParser.ParseChar(Convert.ToUInt32(hex.Substring(x, 2), 16)));
                return new LcdpParserResult { Phone = sb.ToString().Trim('\n'), TrunkNr = inner.Substring(1, 5) };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Maps one byte of the phones' display text to a character: ASCII below 0x80, the Cyrillic
    /// letters of code page 1251 above (0xC0-0xFF = А..я, 0xA8 = Ё, 0xB8 = ё).
    /// </summary>
    public static class LanguageParser
    {
        public static char ParseChar(uint code)
        {
            if (code >= 0xC0 && code <= 0xFF) return (char)(0x0410 + code - 0xC0);
            if (code == 0xA8) return 'Ё';
            if (code == 0xB8) return 'ё';
            return Convert.ToChar(code);
        }
    }
}
