using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


using BradaTro.TCP.TcpConsole;


namespace BradaTro.Serialization 
{
    public class BinaryObjectSerialization
    {

        public static string Serialization(object objToSerilize)
        {
            String serializedAsString64 = null;

            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(ms, objToSerilize);
                    byte[] byteArray = ms.ToArray();
                    serializedAsString64 = Convert.ToBase64String(byteArray);
                }
                catch (Exception ex)
                {
                    TcpConsole.WriteLine( "Binary Serializtion Error\r\n" + ex.Message + "\r\n" + ex.Data?.ToString());
                }
                return serializedAsString64;
            }
        }

        public static void Deserialization(string serializedAsString64, ref object deserializedObject) 
        {
            IFormatter formatter = new BinaryFormatter();
            try
            {
                byte[] byteArray = Convert.FromBase64String(serializedAsString64);
                using (MemoryStream ms = new MemoryStream(byteArray))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    deserializedObject = formatter.Deserialize(ms);
                }

            }
            catch (Exception ex)
            {
                TcpConsole.WriteLine("Binary Serializtion Error\r\n" + ex.Message + "\r\n" + ex.Data?.ToString());
            }
        }
    }
}
