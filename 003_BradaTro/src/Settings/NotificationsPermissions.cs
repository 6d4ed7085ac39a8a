/*
 * Notification and telemetry switches with constructor defaults: error emails on, record emails
 * and telemetry off, and minimumCallDuration set to 10.
 */
using System;

namespace BradaTro.Settings
{
    public class NotificationsPermissions
    {
        public double minimumCallDuration { get; set; }
        public Boolean sendEmailErrorNotifications { get; set; }
        public Boolean sendEmailRecordNotifications { get; set; }
        public Boolean enableTelemetry { get; set; }
        
        public NotificationsPermissions()
        {
            sendEmailErrorNotifications = true;
            sendEmailRecordNotifications = false;
            enableTelemetry = false;
            minimumCallDuration = 10;
        }
    }
}
