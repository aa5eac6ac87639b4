using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace MirrorManager
{
    /// <summary>
    /// Static Class used to serialize class in files or in memory stream.
    /// </summary>
    /// <typeparam name="T">The type of class to serialize. The class must be XML serializable (public properties and having an empty constructor)</typeparam>
    public static class ObjectXMLSerializer<T> where T : class
    {
        /// <summary>
        /// Load an object from a XML file as stream .
        /// </summary>
        /// <param name="FileName">The path to the XML file.</param>
        /// <returns>An object of the type specified in the class constructor.</returns>
        public static T Load(String FileName)
        {
                        
            // The Boolean argument is not read by the overload it calls, so passing false changes
            // nothing.
            return Load(FileName, false);           
        }
        /// <summary>
        /// Load an object from a XML file as stream .
        /// </summary>
        /// <param name="FileName">The path to the XML file.</param>
        /// <returns>An object of the type specified in the class constructor.</returns>
        public static T Load(String FileName, Boolean Stylecop)
        {
            // A relative name is resolved against the current working directory, not the directory
            // of the executable.
            FileName = Path.GetFullPath(FileName);                        
            // ReadWrite sharing lets the file be read while another process holds it open for
            // writing. The stream is closed once read, or when reading throws.
            using (FileStream input = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Load(input);
            }
        }
        /// <summary>
        /// Deserialize an object from a stream
        /// </summary>
        /// <param name="input">The stream to deserialize.</param>
        /// <returns>An object of the type specified in the class constructor.</returns>
        public static T Load(Stream input)
        {            
            // Deserialize throws InvalidOperationException when the XML does not match the shape
            // of T, so a malformed configuration stops Main before any table is queued.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(input);            
        }

        /// <summary>
        /// Saves the file to the file specified on fileName in XML format.
        /// </summary>
        /// <param name="fileName">The file to save.</param>
        /// <param name="item">The object to save.</param>
        public static void Save(String fileName, T item)
        {            
            // FileMode.Create overwrites an existing file, and FileShare.None keeps other readers
            // out until the stream is closed.
            Save(new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None), item);
        }
        /// <summary>
        /// Serializes the object item into the stream output.
        /// </summary>
        /// <param name="output">The stream to write.</param>
        /// <param name="item">The object to serialize.</param>
        public static void Save(Stream output, T item)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(output, item);            
            // Closes the caller's stream after writing, so a stream passed in here cannot be used
            // again afterwards.
            output.Close();
        }
    }

    /// <summary>
    /// Define the possibile kind of serialization for objects.
    /// </summary>
    public enum SerializedFormat
    {
        /// <summary>
        /// Serialization is to be used to save objects in streams (binary format)
        /// </summary>
        Binary,
        /// <summary>
        /// Serialization is to be used to save objects in files (XML format)
        /// </summary>
        Document
    }

}
