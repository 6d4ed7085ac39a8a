using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.Sockets;

namespace RecIt.NetworkBrowser
{
    public class NetworkBrowser
    {
        public List<String> pcList;

        public List<String> NetworkPClist(int port)
        {
            pcList = new List<String>();
            // Where the WinNT: directory cannot be read (no network neighbourhood here), the
            // scan ends with what it has found.
            try
            {
            using (DirectoryEntry netDE = new DirectoryEntry("WinNT:"))
            foreach (DirectoryEntry child in netDE.Children)
            using (child)
            {
                foreach (DirectoryEntry client in child.Children)
                using (client)
                {
                    // The WinNT provider lists a Schema entry beside the computers, and it is not
                    // a host.
                    if (client.Name != "Schema")
                    {              
                        if(CheckConnect(client.Name, port))
                        pcList.Add(client.Name);
                    }
                }
            }
            }
            catch (Exception) { }
            // Fires on the calling thread before the list is returned.
            OnListCompletedEvt();
            return pcList;

        }

        public static bool CheckConnect(string Hostname,int port)
        {
            
                bool Status = false;
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    IAsyncResult result = s.BeginConnect(Hostname, port, null, null);
                    // Waits at most 100 ms; the handle is also signalled when the connect fails,
                    // so Connected must be checked. Slower hosts count as unreachable.
                    if (result.AsyncWaitHandle.WaitOne(100, true) && s.Connected)   Status = true;
                    return Status;
                }   catch { return false; }
            }        
        }

        //Sign up to the event to learn when the list of PCs is complete
        public event LinkCompletedHandler ListCompletedEvt;

        //Call this to fire the event when the list of PCs is complete
        protected virtual void OnListCompletedEvt()
        {
            if (ListCompletedEvt != null) ListCompletedEvt();
        }

    }
}
