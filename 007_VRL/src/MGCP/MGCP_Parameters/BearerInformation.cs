using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Parses a comma-separated bearer list. Each entry must have a ':' before any '/', or indexing
    /// throws. The fields hold the last entry's values; with several entries, the list receives
    /// one instance per entry, and with one entry this instance.
    /// </summary>
    class BearerInformation
    {
        public List<BearerInformation> bearerInfoParamsList;

        public string bearerEncoding;
        public string bearerExtName;
        public string bearerExtValue;

        public BearerInformation(string paramLine)
        {
            bearerInfoParamsList = new List<BearerInformation>();

            string[] bearerParams = paramLine.Split(',');

            for (int i = 0; i < bearerParams.Length; i++)
            {
                // "e:mu/x-ext:1" gives encoding "mu", extension name "x-ext" and value "1".
                bearerEncoding = bearerParams[i].Split('/')[0].Split(':')[1].Trim();

                if (bearerParams[i].Split('/').Length > 1)
                {
                    bearerExtName = bearerParams[i].Split('/')[1].Split(':')[0].Trim();
                    // The extension value is optional. Without a ':' after the '/', bearerExtValue
                    // keeps its previous value.
                    if (bearerParams[i].Split('/')[1].Split(':').Length > 1)
                        bearerExtValue = bearerParams[i].Split('/')[1].Split(':')[1].Trim();
                }

                bearerInfoParamsList.Add(bearerParams.Length > 1 ? new BearerInformation(bearerParams[i]) : this);
            }
        }
    }
}
