// Stand-in for the licence engine lcra.Core, which VRL's VoipRecLib asks for the machine code, the
// stored licence, key activation and the clearing of the stored licence. The engine is in no file
// of the repository and no package serves it. This one always refuses: it holds no licence
// (GetLicenses answers NOT_ACTIVATED with every option at 0), refuses every key, has nothing to
// clear, and so never makes the product licensed. The machine code is computed from this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using BradaTro.Settings;

namespace lcra
{
    public class Core
    {
        public string activationResult { get; private set; }
        public string actState { get; private set; }

        private readonly string product;
        private readonly string machineCode;

        public Core(string product, string machineCode)
        {
            this.product = product;
            this.machineCode = machineCode;
            activationResult = "IDLE";
            actState = Ltypes.notActivated;
        }

        /// <summary>
        /// A code of this machine: a hash of its name and the hardware addresses of its network
        /// interfaces, as four groups of four hex digits.
        /// </summary>
        public static string GetMachineCode()
        {
            string macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Trim('0').Length > 0)
                .OrderBy(a => a));
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + macs));
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        /// <summary>No licence is stored: NOT_ACTIVATED, with every option at 0.</summary>
        public Tuple<string, int[], Options[]> GetLicenses()
        {
            actState = Ltypes.notActivated;
            return Tuple.Create(Ltypes.notActivated, new int[4], Ltypes.SetUpOptionsArray());
        }

        /// <summary>Every key is refused; the answer is the stored (not activated) state.</summary>
        public Tuple<string, int[], Options[]> ActivateKey(string key, string appLogFile, string errorLogFile, string reserved)
        {
            activationResult = "Activation refused for " + product + " on " + machineCode;
            return GetLicenses();
        }

        /// <summary>There is no stored licence, so there is nothing to clear.</summary>
        public bool ClearRegistry(string key, string appLogFile, string errorLogFile)
        {
            activationResult = "Nothing to clear for " + product;
            actState = Ltypes.notActivated;
            return false;
        }
    }
}
