using System.Xml;

namespace BradaTro.XmlUtils
{
    /// <summary>
    /// Builds the XML messages of the SETUP/PROCESSING dialect: a root element, and under it
    /// elements named after a command that hold the command's data.
    /// </summary>
    public static class xmlBuilder
    {
        public static XmlDocument SetupBaseDoc(string rootName)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement(rootName));
            return doc;
        }

        /// <summary>
        /// Appends &lt;NodeName NodeAttr="NodeAttrVal"&gt;NodeText&lt;/NodeName&gt; under the first element
        /// called ParentName (with ParentAttr = ParentAttrVal when given). A parent that does not exist
        /// yet is created under the root with ParentText, so SERVERCLOSED/CAUSE after
        /// COMMAND=SERVERCLOSED gives &lt;SERVERCLOSED&gt;&lt;CAUSE&gt;…&lt;/CAUSE&gt;&lt;/SERVERCLOSED&gt;.
        /// </summary>
        public static XmlNode AddNode(XmlDocument doc, string ParentName, string ParentAttr, string ParentAttrVal, string ParentText,
            string NodeName, string NodeAttr, string NodeAttrVal, string NodeText)
        {
            string expr = "//" + ParentName + (ParentAttr != null ? "[@" + ParentAttr + " = '" + ParentAttrVal + "']" : null);
            XmlNode parent = doc.SelectSingleNode(expr);
            if (parent == null)
                parent = doc.DocumentElement.AppendChild(NewElement(doc, ParentName, ParentAttr, ParentAttrVal, ParentText));
            return parent.AppendChild(NewElement(doc, NodeName, NodeAttr, NodeAttrVal, NodeText));
        }

        private static XmlElement NewElement(XmlDocument doc, string name, string attr, string attrVal, string text)
        {
            XmlElement element = doc.CreateElement(name);
            if (attr != null)
                element.SetAttribute(attr, attrVal);
            if (text != null)
                element.InnerText = text;
            return element;
        }
    }
}
