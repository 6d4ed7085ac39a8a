/*
 * Turns an activation XML document into the license tuple stored on the main form. The root's
 * child elements are gathered as text and first-attribute pairs, except the acknowledgement
 * element, whose text becomes the key string. The first four pairs give the numeric values and the
 * next sixteen give the options.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RecIt
{
    class LicenseParser
    {
        public LicenseParser(XmlDocument doc, MainForm mf)
        {
            BradaTro.Settings.Ltypes ltypes = new BradaTro.Settings.Ltypes();
            List<string[]> retrievedFields = new List<string[]>();
            string k = string.Empty;
            int[] val_array = new int[4];

            BradaTro.Settings.LicOptions options_array = new BradaTro.Settings.LicOptions();

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Matched by prefix, so if several elements match, the last one's text becomes k.
                if (!node.Name.StartsWith("ACTIVATION_STATE_ACK"))
                {
                    string[] node_field = new string[2];
                    node_field[0] = node.InnerText;
                    if (node.Attributes.Count > 0)
                        node_field[1] = node.Attributes[0].Value;
                    else
                        node_field[1] = null;
                    retrievedFields.Add(node_field);
                }
                else
                {
                    k = node.InnerText;
                }
            }
            // Needs at least twenty collected elements; fewer makes the indexing throw, and
            // non-numeric text makes the conversion throw.
            for (int i = 0; i < 4; i++)
                val_array[i] = Convert.ToInt16(retrievedFields[i][0]);
            for (int i = 0; i < 16; i++)
            {
                options_array.optionsArray[i].value = Convert.ToInt32(retrievedFields[i + 4][0]);
                // Only the exact text "True" counts as trial; a missing attribute is null and
                // gives false.
                options_array.optionsArray[i].trial = (retrievedFields[i + 4][1] == "True" ? true : false);
            }

            mf.recRun.rvdLicense = new Tuple<string, int[], BradaTro.Settings.Options[]>(k, val_array, options_array.optionsArray);
        }
    }
}
