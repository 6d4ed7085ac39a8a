/*
 * Watches volume arrivals and removals through WMI and lists USB Plug and Play devices. The
 * constructor starts a ManagementEventWatcher on Win32_VolumeChangeEvent with EventType 2
 * (arrival) or 3 (removal) and routes each event to watcher_EventArrived. USB_DeviceChangedEvent
 * is raised only through On_ESB_DeviceChangedEvent. GetUSBDevices is static and separate: it
 * queries Win32_PnPEntity once and copies three properties of each entity into a USBDeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;

namespace BradaTro.Enviroment.USB
{
    public class USB_Detector
    {
        public delegate void USB_DeviceChanged(string deviceLetter, USB_EventType eventType);
        public event USB_DeviceChanged USB_DeviceChangedEvent;
        

        protected virtual void On_ESB_DeviceChangedEvent(string deviceLetter,USB_EventType evtType)
        {
            if (USB_DeviceChangedEvent != null)
            {
                USB_DeviceChangedEvent(deviceLetter, evtType);
            }
        }

        public USB_Detector()
        {
           
            // The watcher is kept only in this local, so nothing here can stop or dispose it
            // later.
            ManagementEventWatcher watcher = new ManagementEventWatcher();
       
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 or EventType = 3");
            watcher.EventArrived += new
                EventArrivedEventHandler(watcher_EventArrived);
            watcher.Query = query;
            watcher.Start();
        }

        void watcher_EventArrived(object sender,
            EventArrivedEventArgs e)
        {
            ManagementBaseObject eventArgs = (ManagementBaseObject)e.NewEvent;
           
            // Writes every property of the event to the console as name = value.
            foreach (var newEvent  in eventArgs.Properties)
            {
                string driveName = eventArgs.Properties["DriveName"].Value.ToString();
                Console.WriteLine(newEvent.Name + " = " + newEvent.Value);
            }

        }
 

        public static List<USBDeviceInfo> GetUSBDevices()
        {

            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            ManagementObjectCollection found;
            // LIKE "USB%" keeps entities whose DeviceID begins with USB, since WQL's % matches any
            // run of characters.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
           "SELECT * FROM Win32_PnPEntity where DeviceID Like \"USB%\""))
            {
                found = searcher.Get();
            }

            foreach (ManagementObject device in found)
            {
                // A property with no value is cast to a null string and kept, not skipped.
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description")
                ));
            }

            found.Dispose();
            return devices;
        }
        
      }
    
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }


}
