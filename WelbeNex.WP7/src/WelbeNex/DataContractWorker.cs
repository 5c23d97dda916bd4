using System.Linq;
using System.Windows;
using System.IO;
using System.Runtime.Serialization;
namespace WelbeNex
{
    /// <summary>
    /// Saves and loads instances of T as XML through a DataContractSerializer built once per
    /// worker; T must be a class with a parameterless constructor.
    /// </summary>
    public class DataContractWorker<T>
        where T : class, new()
    {
        DataContractSerializer ser;

        /// <summary>
        /// Constructor
        /// </summary>
        public DataContractWorker()
        {
            ser = new DataContractSerializer(typeof(T));
        }

        /// <summary>
        /// Load an object of type T from the specified path
        /// </summary>
        /// <param name="path">Where to read it from</param>
        /// <returns></returns>
        public T Load(string path)
        {
            // A missing file is not an error: the method returns null instead of throwing.
            if (File.Exists(path))
            {
                object loaded;
                using (FileStream stream = new FileStream(path, FileMode.Open))
                {
                    loaded = ser.ReadObject(stream);
                }

                // If the stored object is not a T, the "as" cast yields null rather than throwing.
                return loaded as T;
            }
            return default(T);
        }

        /// <summary>
        /// Save an object
        /// </summary>
        /// <param name="path">Where to save it to</param>
        /// <param name="objToSave">The object to save</param>
        public void Save(string path, T objToSave)
        {
            // FileMode.Create truncates an existing file, so the previous contents are replaced
            // rather than appended to.
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                ser.WriteObject(stream, objToSave);
            }
        }

        /// <summary>
        /// Save an object
        /// </summary>
        /// <param name="s"></param>
        /// <param name="objToSave">The object to save</param>
        public void Save(Stream s, T objToSave)
        {
            // The caller keeps ownership of the stream; it is written at its current position and
            // left open.
            ser.WriteObject(s, objToSave);
        }

    }
}
