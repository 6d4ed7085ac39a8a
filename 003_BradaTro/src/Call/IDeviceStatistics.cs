using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace BradaTro.Call
{
    /// <summary>
    /// Values are grouped by tens: 1x forwards inside the domain, 2x outside, 4x and 5x overflow,
    /// 60 and 70 other routings.
    /// </summary>
    public enum DivertTypes 
    { none = 0,// embient call
        //---------FWD inDomain not agent call
                fwd_NA_inDomain = 10, 
                /// <summary>
                /// Each forward block follows the same order, so the last digit means NA, IMD or
                /// BSY in both the 1x and 2x ranges.
                /// </summary>
                fwd_IMD_inDomain = 11,
                fwd_BSY_inDomain = 12,
        //----------FWD outDomain not agent call
                fwd_NA_outDomain = 20, 
                fwd_IMD_outDomain = 21,
                fwd_BSY_outDomain = 22,
        // ------------OVR outDomain queue NOt agent call
                ovf_QUE_NA_outDomain=40, ovf_NQ_NA_OutDomain, ovf_NQ_BSY_OutDomain, ovf_BSY_outDomain,
        // ------------OVR inDomain queue NOt agent call
                ovf_QUE_NA_inDomain = 50, ovf_NQ_NA_inDomain, ovf_NQ_BSY_inDomain, ovf_BSY_inDomain = 54,
        /// <summary>
        /// deflected takes 61 by implicit numbering after cliRouted.
        /// </summary>
        cliRouted = 60, deflected, // Here unsufficient info. Later can be specified
        /// <summary>
        /// unpark is set to 71 explicitly, matching what implicit numbering after pickUP would
        /// give.
        /// </summary>
        pickUP=70, unpark=71// Not even agent call
    }

    /// <summary>
    /// The DateTime range passed to GetAgentCallStatisticByTable is given as start and end in that
    /// order.
    /// </summary>
    public interface IDeviceStatistics
    {
        string SetCustomerName(string device, string deviceState);
        string SetCallerArea();
        void GetAgentCallStatisticByTable(string group, DateTime start, DateTime end);
    }
}
