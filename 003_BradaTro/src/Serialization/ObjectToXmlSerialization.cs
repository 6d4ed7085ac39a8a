using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace BradaTro.Serialization
{
    /// <summary>
    /// Converter for strongly typed objects to XML strings.
    /// </summary>
    public class ObjectToXmlSerialization
    {
        #region Serializaition\Deserialization as a file on HDD

        /// <summary>
        /// Serializes an object to XML file on HDD
        /// </summary>
        /// <param name="fileName">FULL PATH TO THE XML FILE</param>
        /// <param name="obj_settings">OBJECT TO SERIALIZE</param>
        /// <returns>TRUE IS SUCCESS | FALSE IS FAIL</returns>
        public static Boolean SerializeObjSettings(String fileName, Object obj_settings)
        {
            // Any exception, including a null obj_settings, leaves false. FileMode.Create
            // overwrites an existing file, and a failure after opening leaves it partly written.
            Boolean result = false;
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    // The runtime type is used, so a derived object writes its own members.
                    XmlSerializer xs = new XmlSerializer(obj_settings.GetType());
                    xs.Serialize(fs, obj_settings);
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Deserializes an object to XML file on HDD
        /// </summary>
        /// <param name="fileName">FULL PATH TO THE XML FILE</param>
        /// <param name="typeof_settings">THE TYPE OF OBJECT TO DESERIALIZE</param>
        /// <returns>OBJECT | NULL IS FAIL</returns>

        public static Object DeserializeObjSettings(String fileName, Type typeof_settings)
        {
            // Null on any failure, such as a missing file, malformed XML or a root element that
            // does not match typeof_settings.
            Object deserObject = null;
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof_settings);
                    deserObject = (Object)xmlSerializer.Deserialize(fs);
                }
            }
            catch (Exception)
            {
            }
            return deserObject;
        }

        #endregion

        #region Serializaition\Deserialization as a string

        /// <summary>
        /// Seirializes object to string
        /// </summary>
        /// <param name="objToXml">OBJECT TO SERIALIZE</param>
        /// <returns>SERIALIZED OBJECT AS STRING</returns>
        public static String SerializeObjToMemory(Object objToXml)
        {
            // Empty string, not null, on any failure, including a null objToXml.
            String serializedObject = String.Empty;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    //All the things live in memmory
                    XmlSerializer sr = new XmlSerializer(objToXml.GetType());
                    sr.Serialize(ms, objToXml);
                    serializedObject = UTF8Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception)
            {
            }

            return serializedObject;
        }

        /// <summary>
        /// Deseializes object to string
        /// </summary>
        /// <param name="objFromXml">SERIALIZED OBJECT AS STRING</param>
        /// <param name="objFromXmlType">TYOE OF DESERIALIZED OBJECT</param>
        /// <returns>OBJECT FROM STRING</returns>
        public static Object DeserializeObjFromString(String objFromXml, Type objFromXmlType)
        {
            // Null on any failure; a null objFromXml also ends here, because StringReader rejects
            // null.
            Object deserializedObj = null;

            try
            {
                using (StringReader sr = new StringReader(objFromXml))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(objFromXmlType);
                    deserializedObj = (Object)xmlSerializer.Deserialize(sr);
                }
            }
            catch (Exception)
            {
            }

            return deserializedObj;
        }
        #endregion
    }
}
