/*
 * Turns objects into Base64 text through BinaryFormatter and back, with deserialization limited by
 * MessageTypesBinder to the types it admits. Neither method throws. A failure is written to
 * TcpConsole, after which Serialization returns null and Deserialization leaves deserializedObject
 * as it was.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


using BradaTro.TCP.TcpConsole;


namespace BradaTro.Serialization 
{
    public class BinaryObjectSerialization
    {

        /// <summary>
        /// Every object in the graph must be marked serializable, or the formatter throws and null
        /// is returned.
        /// </summary>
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

        /// <summary>
        /// A string that is not valid Base64 and a refused type both end in the catch below,
        /// leaving the ref argument untouched.
        /// </summary>
        public static void Deserialization(string serializedAsString64, ref object deserializedObject) 
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = new MessageTypesBinder();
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

        /// <summary>
        /// Admits only the types the messages carry: the project's own (BradaTro, SIP_Recorder) and
        /// the framework types they are made of. Any other type is refused.
        /// </summary>
        class MessageTypesBinder : SerializationBinder
        {
            static readonly string[] assemblies = { "BradaTro", "SIP_Recorder" };
            static readonly string[] frameworkTypes = { "System.String", "System.DateTime", "System.TimeSpan", "System.Decimal", "System.Guid", "System.DayOfWeek",
                "System.Collections.Generic.List`1", "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.KeyValuePair`2",
                "System.Collections.Generic.GenericEqualityComparer`1", "System.Collections.Generic.EnumEqualityComparer`1" };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a name it cannot resolve rather than throwing, so
                // unknown types reach the same refusal.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !Admitted(type))
                    throw new SerializationException("Type " + typeName + " is not admitted.");
                return type;
            }

            /// <summary>
            /// Checked recursively: arrays by element type, generics by every type argument and
            /// then by their open definition. Dictionary&lt;String, Int32&gt; passes because String
            /// is listed, Int32 is primitive and Dictionary`2 is listed; List&lt;Object&gt; fails
            /// because Object is neither.
            /// </summary>
            static bool Admitted(Type type)
            {
                if (type.IsArray)
                    return Admitted(type.GetElementType());
                if (type.IsGenericType && !Array.TrueForAll(type.GetGenericArguments(), Admitted))
                    return false;
                if (type.IsGenericType)
                    type = type.GetGenericTypeDefinition();
                return type.IsPrimitive || Array.IndexOf(assemblies, type.Assembly.GetName().Name) >= 0
                    || (type.Assembly == typeof(object).Assembly && Array.IndexOf(frameworkTypes, type.FullName) >= 0);
            }
        }
    }
}
