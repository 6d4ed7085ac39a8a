using System.Xml;

namespace BradaTro.XmlUtils
{
    /// <summary>
    /// Reads the text of one element of a received message.
    /// </summary>
    public static class xmlParser
    {
        /// <summary>
        /// The InnerText of the first NodeName element (with NodeAttr = NodeAttrVal when given), or of
        /// its SubNodeName child when that is given; null when there is none.
        /// </summary>
        public static string FindNode(XmlDocument doc, string NodeName, string NodeAttr = null, string NodeAttrVal = null,
            string SubNodeName = null, string SubNodeAttr = null, string SubNodeAttrVal = null)
        {
            //initial string
            string node = null;
            string expr = null;
            string subExpr = null;

            if (NodeAttr != null)
            {
                expr = "//" + NodeName + "[@" + NodeAttr + " = '" + NodeAttrVal + "']";
            }
            //Root node only
            else
            {
                expr = "//" + NodeName;
            }
            XmlNode mainNode = doc.DocumentElement.SelectSingleNode(expr);

            if (mainNode != null)
            {
                if (SubNodeName != null)
                {
                    if (SubNodeAttr != null)
                    {
                        subExpr = expr + "/" + SubNodeName + "[@" + SubNodeAttr + " = '" + SubNodeAttrVal + "']";
                    }
                    //own node + sub node ONLY
                    else
                    {
                        subExpr = expr + "/" + SubNodeName;
                    }

                    XmlNode subNode = mainNode.SelectSingleNode(subExpr);
                    if (subNode != null)
                    {
                        return subNode.InnerText;
                    }
                }
                else
                {
                    return mainNode.InnerText;
                }


            }

            return node;
        }
    }
}
