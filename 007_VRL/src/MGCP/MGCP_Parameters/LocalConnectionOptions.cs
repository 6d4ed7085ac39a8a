using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// One option from an L line, split at its first ':' into name and value.
    /// </summary>
    class LCO_Parameter
    {
        public string paramName;
        public string paramValue;

        string extPackage;
        string extName;
        string extNameValues;
    }

    class LocalConnectionOptions : MGCP_Parameter
    {
        List<string> paramList;
        int lastIdx;

        public LocalConnectionOptions(string paramLine)
        {
            paramList = new List<string>();
            // Only the exact text "L: " is removed, wherever it occurs. Other spellings of the
            // prefix stay in the text.
            this.paramLine = paramLine.Replace("L: ", ""); 
            lastIdx = 0;
        }

        /// <summary>
        /// Each option must contain ':' or indexing throws. The value stops at a second ':'.
        /// "a:PCMU(x,y), p:20" gives a = "PCMU(x,y)" and p = "20".
        /// </summary>
        public List<object> GetParameterValues()
        {
            SplitParamLine(paramLine, paramList, lastIdx);

            for (int i = 0; i < paramList.Count; i++)
            {
                LCO_Parameter lco_Parameter = new LCO_Parameter();
                lco_Parameter.paramName = paramList[i].Split(':')[0].Trim();
                lco_Parameter.paramValue = paramList[i].Split(':')[1].Trim();
             paramValueList.Add(lco_Parameter);

            }

            return paramValueList;
        }

        /// <summary>
        /// Splits at commas, recursing once per comma. A comma between the first '(' and the first
        /// ')' is masked as '^' and restored when its piece is stored. For example, "a:PCMU(x,y),
        /// p:20" yields "a:PCMU(x,y)" and "p:20". A '^' already in the input also comes out as ','.
        /// </summary>
        private static void SplitParamLine(string paramLine, List<string> paramList, int lastIdx)
        {
            int idxm1 = paramLine.IndexOf(',');
            int idxm2 = paramLine.IndexOf('(');
            int idxm3 = paramLine.IndexOf(')');
            if (idxm1 > idxm2 && idxm1 < idxm3)
            {
                char[] chars = paramLine.ToCharArray();
                chars[idxm1] = '^';
                paramLine = new string(chars);
            }
            else
            {
                if (idxm1 != -1)
                {
                    string temp = paramLine.Substring(lastIdx, idxm1 - lastIdx);
                    paramList.Add(temp.Replace("^", ","));
                    paramLine = paramLine.Remove(0, idxm1).TrimStart(',').Trim();
                }
                else
                    paramList.Add(paramLine.Replace("^", ",").Trim());
            }

            if (idxm1 != -1)
                SplitParamLine(paramLine, paramList, 0);
        }
    }
}
