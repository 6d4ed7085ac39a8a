/*
 * Holds licence-related lookup data: status text constants, static name-to-index tables for server
 * types, trial periods and options that the constructor fills, and a factory for a blank options
 * array. The static tables are replaced by new ones each time an Ltypes is constructed and are
 * null before the first construction. Option indexes line up across the options table, the
 * SetUpOptionsArray positions and LicenseSettings, which all give "EXP" index 13. Options stores
 * one named licence option with its value and trial flag, and compares by those three.
 */
using System;
using System.Collections.Generic;
using BradaTro.Utilits;
using System.Security.Cryptography.X509Certificates;

namespace BradaTro.Settings
{
    // Здесь хранятся все справочники
    public class Ltypes
    {
        // Список всех типов лицензий.

        public Dictionary<String, int> lTypes;
        /// <summary>
        /// These instance tables, like lTypes above, are not filled by the constructor and stay
        /// null until assigned.
        /// </summary>
        public Dictionary<String, int> aTypes;
        public Dictionary<String, int> clientTypes;
        public Dictionary<String, int> cQty;

        /// <summary>
        /// Constants for the licenses.
        /// </summary>
        public const String notActivated = "NOT_ACTIVATED";
        public const String unlimited = "UNLIMITED";
        public const String trial14 = "TRIAL 14 DAYS";
        public const String trial30 = "TRIAL 30 DAYS";
        public const String trial60 = "TRIAL 60 DAYS";
        public const String trialExpired = "TRIAL EXPIRED";
        public const String unlimitedOptTrial14 = "UNLIMITED. SOME OPTIONS TRIAL 14 DAYS";
        public const String unlimitedOptTrial30 = "UNLIMITED. SOME OPTIONS TRIAL 30 DAYS";
        public const String unlimitedOptTrial60 = "UNLIMITED. SOME OPTIONS TRIAL 60 DAYS";

        /// <summary>
        /// This dictionary is used to describe the repairing messages dependetnig on the server type
        /// </summary>
        public static DictionaryX<String, int> serverTypes { get; set; }

        /// <summary>
        /// This dictionary is used for setting up the trial license period and option.
        /// </summary>
        public static DictionaryX<String, int> trialPeriods { get; set; }

        /// <summary>
        /// This dictionary is used for setting up the options and check if the options is marked as trial
        /// </summary>
        public static DictionaryX<String, int> options { get; set; }

        /// <summary>
        /// SetUpOptionsArray returns a new array without storing it here.
        /// </summary>
        public static Options[] optionsArray { get; set; }

        /// <summary>
        /// Indexes of the licence's main parameters (its int[4]), in the order the service sends them
        /// as MainParameter0..3.
        /// </summary>
        public enum MainOptions { maxClients = 0, trialPeriod = 1, serverType = 2 }

        /// <summary>
        /// Indexes of the licence's options, in the order of options and SetUpOptionsArray:
        /// "EXP" (13) holds the expiration days.
        /// </summary>
        public enum LicenseSettings { lExpirationDays = 13 }

        /// <summary>
        /// Rebuilds all three static tables; references taken to the previous tables keep the old
        /// objects.
        /// </summary>
        public Ltypes()
        {
            // ==================================================================== //
            serverTypes = new DictionaryX<String, int>();

            // Server-type indexes run from 0 to 14 without gaps.
            serverTypes.Add("Bralerio", 0);
            serverTypes.Add("AIS Server", 1);
            serverTypes.Add("RecIt Server", 2);
            serverTypes.Add("Ronda", 3);
            serverTypes.Add("Toledo", 4);
            serverTypes.Add("SMSGateway", 5);
            serverTypes.Add("Astin", 6);
            serverTypes.Add("Smdrmux", 7);
            serverTypes.Add("BralerioBX", 8);
            serverTypes.Add("AstinBX", 9);
            serverTypes.Add("BralerioOCM", 10);
            serverTypes.Add("SLIserver", 11);
            serverTypes.Add("IVRserver", 12);
            serverTypes.Add("Presence Server", 13);
            serverTypes.Add("Callshop Server", 14);
            // ==================================================================== //
            trialPeriods = new DictionaryX<String, int>();

            // 0 is unlimited, 1–3 are plain trials, and 4–6 are unlimited licences with marked
            // options on trial.
            trialPeriods.Add("Unlimited", 0);
            trialPeriods.Add("14 days", 1);
            trialPeriods.Add("30 days", 2);
            trialPeriods.Add("60 days", 3);
            trialPeriods.Add("Unlimited, Marked Option 14 days", 4);
            trialPeriods.Add("Unlimited, Marked Option 30 days", 5);
            trialPeriods.Add("Unlimited, Marked Option 60 days", 6);

            // ==================================================================== //

            options = new DictionaryX<String, int>();

            // Each index here equals that option's position in SetUpOptionsArray.
            options.Add("UserType 0", 0);
            options.Add("UserType 1", 1);
            options.Add("UserType 2", 2);
            options.Add("UserType 3", 3);
            options.Add("UserType 4", 4);
            options.Add("UserType 5", 5);
            options.Add("Supervisor", 6);
            options.Add("Recorder Channels", 7);
            options.Add("SMS Gateways", 8);
            options.Add("IVR Channels", 9);
            options.Add("PMSi Type", 10);
            options.Add("Reports", 11);
            options.Add("Call Control", 12);
            options.Add("EXP", 13);
            options.Add("Chat", 14);
            options.Add("Asterisk", 15);
        }

        public static Options[] SetUpOptionsArray()
        {
            // Sixteen slots, one per options entry; each starts at value 0 and not trial, and each
            // call returns fresh objects.
            Options[] tmp = new Options[16];
            tmp[0] = new Options("UserType 0", 0, false);
            tmp[1] = new Options("UserType 1", 0, false);
            tmp[2] = new Options("UserType 2", 0, false);
            tmp[3] = new Options("UserType 3", 0, false);
            tmp[4] = new Options("UserType 4", 0, false);
            tmp[5] = new Options("UserType 5", 0, false);
            tmp[6] = new Options("Supervisor", 0, false);
            tmp[7] = new Options("Recorder Channels", 0, false);
            tmp[8] = new Options("SMS Gateways", 0, false);
            tmp[9] = new Options("IVR Channels", 0, false);
            tmp[10] = new Options("PMSi Type", 0, false);
            tmp[11] = new Options("Reports", 0, false);
            tmp[12] = new Options("Call Control", 0, false);
            tmp[13] = new Options("EXP", 0, false);
            tmp[14] = new Options("Chat", 0, false);
            tmp[15] = new Options("Asterisk", 0, false);

            return tmp;
        }
    }

    [Serializable]
    public class Options : IEquatable<Options>
    {
        public String name { get; set; }
        public int value { get; set; }
        public bool trial { get; set; }
        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances before setting the
        /// properties.
        /// </summary>
        public Options()
        {
        }

        public Options(String name, int value, bool trial)
        {
            this.name = name;
            this.value = value;
            this.trial = trial;
        }

        /// <summary>
        /// Used by List&lt;Options&gt;.Contains and similar calls through IEquatable.
        /// Equals(object) and GetHashCode are inherited, so hashing and untyped comparison stay by
        /// reference. A null option throws NullReferenceException.
        /// </summary>
        public Boolean Equals(Options option)
        {
            if (option.name == this.name && option.value == this.value && option.trial == this.trial)
                return true;
            return false;
        }
    }
}
