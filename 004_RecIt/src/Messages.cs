/*
 * Creates a new XmlDocument whose only content is an empty message root, the same envelope the
 * receiver's login reply is built in.
 */
using System.Windows.Forms;
using System.Xml;

namespace RecIt
{
    class Messages
    {
        #region Construct XmlDocument
        /// <summary>
        /// Creates an empty message document.
        /// </summary>
        public static XmlDocument SetDocument()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml("<message></message>");
            XmlElement root = Doc.DocumentElement;
            Doc.AppendChild(root);

            return Doc;
        }
        #endregion
    }
}
