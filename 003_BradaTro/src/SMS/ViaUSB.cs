/*
 * Defines ViaUSB, whose only member is an empty public constructor.
 */
using System.IO.Ports;
using BradaTro.XmlUtils;
using System.Windows.Forms;


namespace BradaTro.SMS {
    public class ViaUSB {
        public ViaUSB() {
        }
        
        
    }
}
