/*
 * XML round-trip helpers built on XmlSerializer. SerializeXml uses the object's runtime type and
 * returns the text written to a StringWriter. The two DeserializeXml overloads read that text back
 * as a type given either generically or as a Type value. A new XmlSerializer is created on every
 * call.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MelvoNor.MTL.Utils.Serialization
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// Get the XML serialization of any object
        /// </summary>
        /// <param name="objectForSerialization">Object, which should be serialized</param>
        /// <returns>String with the XML description of the object.</returns>
        public static string SerializeXml(this object objectForSerialization)
        {
            try
            {
                // The runtime type is used, not the static type, so a value passed as object is
                // written with its real type; a null argument fails at GetType.
                XmlSerializer serializer = new XmlSerializer(objectForSerialization.GetType());
                string serializedObject = string.Empty;
                using (StringWriter textWriter = new StringWriter())
                {
                    serializer.Serialize(textWriter, objectForSerialization);
                    serializedObject = textWriter.GetStringBuilder().ToString();
                    textWriter.Close();
                }
                return serializedObject;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static T DeserializeXml<T>(this string str)
        {
            try
            {
                // The XML root must match what XmlSerializer expects for T, so text produced from
                // a different type does not deserialize.
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                object item = null;
                using (StringReader textReader = new StringReader(str))
                {
                    item = serializer.Deserialize(textReader);
                    textReader.Close();
                }
                return (T)item;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Used where the type is known only at run time, such as types resolved from stored
        /// assembly-qualified names.
        /// </summary>
        public static object DeserializeXml(this string str, Type type)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                object item = null;
                using (StringReader textReader = new StringReader(str))
                {
                    item = serializer.Deserialize(textReader);
                    textReader.Close();
                }
                return item;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
