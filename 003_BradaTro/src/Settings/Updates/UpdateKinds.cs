/*
 * Update kinds for groups and devices.
 */
using BradaTro.Enviroment;
using BradaTro.PROTOCOL;
using BradaTro.Settings;

namespace BradaTro.Settings.Updates
{
    public enum UpdateKinds
    {
        groupMemberUpdate =0,
        /// <summary>
        /// Only groupMemberUpdate is set explicitly, so these members count up from 1, ending with
        /// groupFDNchanged=11.
        /// </summary>
        nameChanged,  activeDevice,  containerChanged,    cosChanged,
            deviceAdded,
            deviceRemoved,
            deviceUpdated,
            groupAdded,
            groupRemoved,
            groupNameChanged,
            groupFDNchanged

    }
}
