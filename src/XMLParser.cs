/*
 * Converts objects to and from XML strings with XmlSerializer over UTF-8 memory streams, and reads
 * or writes whole XML files through those helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using UnityEngine;

public class XMLParser
{
    #region File IO
    public static System.Object ReadXML(string fileName, Type type)
    {
        // A missing file throws from File.OpenText before any parsing happens.
        StreamReader lReader = File.OpenText(fileName);
        string xmlString = lReader.ReadToEnd();
        lReader.Close();

        return DeserializeObject(xmlString, type);
    }

    public static void SaveXML(System.Object obj, Type type, string fileName)
    {
        try
        {
            // Serializing before touching the file means a serialization failure leaves an
            // existing file in place, while a failure after Delete leaves no file. Every failure
            // is rethrown as AssertException carrying the file name and the original exception.
            string lRepresentation = SerializeObject(obj, type);

            FileInfo lFileInfo = new FileInfo(fileName);
            if (lFileInfo.Exists)
                lFileInfo.Delete();

            StreamWriter lWriter = new StreamWriter(lFileInfo.Open(FileMode.Create, FileAccess.Write));
            lWriter.Write(lRepresentation);
            lWriter.Close();
        }
        catch(Exception e)
        {
            Debug.Log("Writing XML failed");
            throw new AssertException("Could not save XML file:" + fileName, e);
        }
        
    }
    #endregion

    public static string UTF8ByteArrayToString(byte[] chars)
    {
        UTF8Encoding encoding = new UTF8Encoding();
        return encoding.GetString(chars);
    }

    public static byte[] StringToUTF8ByteArray(string text)
    {
        UTF8Encoding encoding = new UTF8Encoding();
        return encoding.GetBytes(text);
    }

    public static string SerializeObject(System.Object obj, Type type)
    {
        string lsSerialized = null;
        MemoryStream memoryStream = new MemoryStream();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
        XmlSerializer xmlSerializer = new XmlSerializer(type);
        xmlSerializer.Serialize(xmlTextWriter, obj);

        lsSerialized = UTF8ByteArrayToString(memoryStream.ToArray());
        return lsSerialized;
    }

    public static string SerializeObject(System.Object obj, Type type, bool indent)
    {
        string lsSerialized = null;
        MemoryStream memoryStream = new MemoryStream();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
        if (indent)
        {
            // Indented output uses one tab per nesting level.
            xmlTextWriter.Formatting = Formatting.Indented;
            xmlTextWriter.IndentChar = '\t';
            xmlTextWriter.Indentation = 1;
        }
        XmlSerializer xmlSerializer = new XmlSerializer(type);
        xmlSerializer.Serialize(xmlTextWriter, obj);

        lsSerialized = UTF8ByteArrayToString(memoryStream.ToArray());
        return lsSerialized;
    }
    
    public static System.Object DeserializeObject(string text, Type type)
    {
        XmlSerializer xmlSerializer = new XmlSerializer(type);
        MemoryStream lStream = new MemoryStream(StringToUTF8ByteArray(text));
        XmlTextReader lXmlReader = new XmlTextReader(lStream);
        // With no resolver, external DTDs and entities are not fetched. Only significant
        // whitespace is reported, and attribute values and line breaks are normalized.
        lXmlReader.XmlResolver = null;
        lXmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
        lXmlReader.Normalization = true;
        // The caller must cast the result to the requested type.
        return xmlSerializer.Deserialize(lXmlReader);
    }
    
    
}
