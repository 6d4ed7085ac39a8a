using System;
using System.Collections.Generic;

namespace BradaTro.Settings.Updates
{
    /// <summary>
    /// Serializable for the binary serializer, so every member type must be one its binder admits,
    /// such as List&lt;String&gt; and String[].
    /// </summary>
    [Serializable]
    public class BaseUpdateArguments
    {

        public UpdateKinds UpdateKind { get; set; }

        public String DeviceCategory { get; set; }
        public String McrID { get; set; }

        /// <summary>
        /// The extension of the target group.
        /// </summary>
        public String Group { get; set; }

        /// <summary>
        /// String with comma diveded members with their statuses;
        /// Example: 777:II,666:O
        /// </summary>
        public String GroupMembers { get; set; }

        /// <summary>
        /// Extension. 
        /// </summary>
        public String Agent { get; set; }
        public String AgentGroups { get; set; }

        /// <summary>
        /// The name of the device or extension in the same time
        /// </summary>
        public String Name { get; set; }
        public String NewName { get; set; }

        /// <summary>
        /// COS
        /// COS-list
        /// </summary>
        public int Cos { get; set; }
        public List<String> CosSettings { get; set; }

        /// <summary>
        /// Activity desctiption
        /// </summary>
        public String ActiveDeviceContainer { get; set; }
        public int ActiveDevice { get; set; }
        public String[] DeviceProperties { get; set; }

        /// <summary>
        /// Only CosSettings starts as an empty list; DeviceProperties and the string members stay
        /// null until set.
        /// </summary>
        public BaseUpdateArguments()
        {
            CosSettings = new List<String>();
        }
    }
}
