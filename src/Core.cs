using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace MIROLIX.Flux
{
    /// <summary>
    /// Clase para guardar metodos genericos
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// Metodo para obtener un diccionario de datos a partir de un DataRow con los Nombres de columnas del DataRow como llaves del diccionario.
        /// </summary>
        /// <param name="dr">DataRow a transformar</param>
        /// <returns>Diccionario</returns>
        public static Dictionary<string, object> GetDictionary(DataRow dr)
        {
            // Each column name becomes a key. DataTable already rejects duplicate column names, so
            // Add does not throw on a repeated key here.
            Dictionary<string, object> rowValues = new Dictionary<string, object>();

            foreach (DataColumn column in dr.Table.Columns)
            {
                // DBNull is turned into a plain null, so callers can test entries with "== null"
                // instead of checking for DBNull.
                rowValues.Add(column.ColumnName, ((dr.IsNull(column.ColumnName)) || (dr[column.ColumnName] is DBNull)) ? null : dr[column.ColumnName]);
            }

            return rowValues;
        }

        /// <summary>
        /// Metodo que serializa un objeto generico en una cadena en formato JSON
        /// </summary>
        /// <param name="toSerialize">Objeto generico a serializar</param>
        /// <returns>Cadena de texto (string) representando el objeto serializado.</returns>
        public static string SerializeObjectToJSON(object toSerialize)
        {
            // A null settings object makes Json.NET use its default settings.
            return SerializeObjectToJSON(toSerialize, null);
        }

        /// <summary>
        /// Metodo que serializa un objeto generico en una cadena en formato JSON
        /// </summary>
        /// <param name="toSerialize">Objeto generico a serializar</param>
        /// <param name="jsonSettings">Objeto de configuración del serializador JSON</param>
        /// <returns>Cadena de texto (string) representando el objeto serializado.</returns>
        public static string SerializeObjectToJSON(object toSerialize, JsonSerializerSettings jsonSettings)
        {
            return JsonConvert.SerializeObject(toSerialize, jsonSettings);
        }

        /// <summary>
        /// Metodo que serializa un objeto generico en una cadena en formato XML
        /// </summary>
        /// <param name="toSerialize">Objeto generico a serializar</param>
        /// <param name="rootNode">Nombre del Nodo Raiz del XML</param>
        /// <returns>Cadena de texto (string) representando el objeto serializado.</returns>
        public static string SerializeObjectToXML(object toSerialize, string rootNode = "Flux")
        {
            // Passing null for the settings keeps the optional root name in the right position for
            // the longer overload.
            return SerializeObjectToXML(toSerialize, null, rootNode);
        }


        /// <summary>
        /// Metodo que serializa un objeto generico en una cadena en formato XML
        /// </summary>
        /// <param name="toSerialize">Objeto generico a serializar</param>
        /// <param name="jsonSettings">Objeto de configuración del serializador JSON</param>
        /// <param name="rootNode">Nombre del Nodo Raiz del XML</param>
        /// <returns>Cadena de texto (string) representando el objeto serializado.</returns>
        public static string SerializeObjectToXML(object toSerialize, JsonSerializerSettings jsonSettings, string rootNode = "Flux")
        {
            // The object goes to JSON first and then to XML, so JSON settings such as null
            // handling or converters also shape the XML.
            string jsonString = JsonConvert.SerializeObject(toSerialize, jsonSettings);
            // DeserializeXmlNode needs a root element name, because a JSON object with several
            // properties would otherwise give an XML document with more than one root. With the
            // default root "Flux", the object {"A":1,"B":2} becomes <Flux><A>1</A><B>2</B></Flux>.
            XmlNode xmlNode = JsonConvert.DeserializeXmlNode(jsonString,rootNode);
            return xmlNode.OuterXml;
        }

        /// <summary>
        /// Metodo que Deserializa un objeto generico a partir de una cadena en formato JSON
        /// </summary>
        /// <typeparam name="T">Type del Objeto Generico esperado</typeparam>
        /// <param name="jsonString">Cadena que representa al objeto serializado</param>
        /// <returns>Objeto generico.</returns>
        public static T DeserializeObjectFromJSON<T>(string jsonString)
        {
            return DeserializeObjectFromJSON<T>(jsonString, null);
        }


        /// <summary>
        /// Metodo que Deserializa un objeto generico a partir de una cadena en formato JSON
        /// </summary>
        /// <typeparam name="T">Type del Objeto Generico esperado</typeparam>
        /// <param name="jsonString">Cadena que representa al objeto serializado</param>
        /// <param name="jsonSettings">Opciones de configuracion del serializador JSON</param>
        /// <returns>Objeto generico.</returns>
        public static T DeserializeObjectFromJSON<T>(string jsonString, JsonSerializerSettings jsonSettings)
        {
            T genericObject = JsonConvert.DeserializeObject<T>(jsonString, jsonSettings);
            return genericObject;
        }

        /// <summary>
        /// Metodo que Deserializa un objeto generico a partir de una cadena en formato XML
        /// </summary>
        /// <typeparam name="T">Type del Objeto Generico esperado</typeparam>
        /// <param name="xmlString">Cadena que representa al objeto serializado</param>
        /// <returns>Objeto generico.</returns>
        public static T DeserializeObjectFromXML<T>(string xmlString)
        {
            return DeserializeObjectFromXML<T>(xmlString, null);
        }

        /// <summary>
        /// Metodo que Deserializa un objeto generico a partir de una cadena en formato XML
        /// </summary>
        /// <typeparam name="T">Type del Objeto Generico esperado</typeparam>
        /// <param name="xmlString">Cadena que representa al objeto serializado</param>
        /// <param name="jsonSettings">Opciones de configuracion del serializador JSON</param>
        /// <returns>Objeto generico.</returns>
        public static T DeserializeObjectFromXML<T>(string xmlString, JsonSerializerSettings jsonSettings)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws on malformed XML, and that exception reaches the caller.
            xmlDoc.LoadXml(xmlString);
            // The true argument drops the root element, so the element's children map straight
            // onto the properties of T. This mirrors the root that SerializeObjectToXML adds.
            string jsonString = JsonConvert.SerializeXmlNode(xmlDoc,Newtonsoft.Json.Formatting.None,true);
            // Every XML text value becomes a JSON string, so T relies on Json.NET converting those
            // strings into numeric or boolean members.
            T genericObject = JsonConvert.DeserializeObject<T>(jsonString,jsonSettings);

            return genericObject;
        }

        /// <summary>
        /// Metodo que intenta castear el objeto pasado a un valor booleano
        /// </summary>
        /// <param name="valueToCheck">Objeto a comprobar</param>
        /// <returns>Respuesta del Transformacion. True or False.</returns>
        public static bool ToBoolean(object valueToCheck)
        {
            // Null and the empty string both count as false without attempting a conversion.
            if (valueToCheck != null && valueToCheck.ToString() != String.Empty)
            {
                // "1" and "0" (spaces allowed around them) are taken as true and false before
                // Convert is tried, since Convert.ToBoolean rejects those strings. Other values go
                // to Convert, which accepts "true" or "false" in any case and non-zero or zero
                // numbers. Any other text throws FormatException.
                if (valueToCheck.ToString().Trim() == "1") return true;
                else if (valueToCheck.ToString().Trim() == "0") return false;
                else return Convert.ToBoolean(valueToCheck);
            }

            return false;

        }
    }
}
