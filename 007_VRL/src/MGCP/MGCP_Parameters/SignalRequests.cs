using System;
using System.Collections.Generic;
using System.Text;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// One entry split at its first '/': the name is the part before it, the value the part up to
    /// any second '/'. An entry without '/' is a value with no name.
    /// </summary>
    class SignalRequestParameter
    {
        public string paramName;
        public string paramValue;

        string extPackage;
        string extName;
        string extNameValues;
    }

    /// <summary>
    /// Parses comma-separated S values; EventStates and ObservedEvents reuse it for E and O. Only
    /// the text between the first and second ':' is taken, so a value containing ':' is cut off
    /// there.
    /// </summary>
    class SignalRequests : MGCP_Parameter
    {
        List<string> paramList;
        int lastIdx;

        public SignalRequests(string paramLine)
        {
            paramList = new List<string>();
            this.paramLine = paramLine.Split(':')[1];
            lastIdx = 0;
        }

        /// <summary>
        /// "S: L/rg, L/dl" gives two entries, both named "L", with values "rg" and "dl". "O: hu"
        /// gives one entry with an empty name and the value "hu", and an empty "S:" one entry with
        /// an empty name and value.
        /// </summary>
        public List<object> GetParameterValues()
        {
            SplitParamLine(paramLine, paramList, lastIdx);

            for(int i = 0; i < paramList.Count; i++)
            {
                SignalRequestParameter signalRequestParameter = new SignalRequestParameter();
                string[] parts = paramList[i].Split('/');
                signalRequestParameter.paramName = parts.Length > 1 ? parts[0].Trim() : string.Empty;
                signalRequestParameter.paramValue = parts[parts.Length > 1 ? 1 : 0].Trim();
                paramValueList.Add(signalRequestParameter);
           
            }

            return paramValueList;
        }

        /// <summary>
        /// Each pass either masks one comma found between the first '(' and ')' or stores one
        /// piece, so recursion depth grows with the comma count. For example, "D/x(a,b), L/rg"
        /// yields "D/x(a,b)" and "L/rg".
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

        /// <summary>
        /// Casts every value to SignalRequestParameter, so it must run after GetParameterValues on
        /// this instance. With no values, only the heading is returned.
        /// </summary>
        public string GetDescription()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SignalRequests (S):");

            foreach (object signalRequestObj in paramValueList)
            {
                SignalRequestParameter signalRequestParameter = (SignalRequestParameter)signalRequestObj;

                sb.AppendLine("\t\t" + signalRequestParameter.paramName + ": " + signalRequestParameter.paramValue);
            }

            return sb.ToString();
        }
    }
}
