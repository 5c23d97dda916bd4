/*
 * Data contract for one entry of a listing response, read with DataContractJsonSerializer: each
 * public property marked as a data member maps to one JSON key, and its private field only stores
 * the value. Keys the class doesn't declare are skipped. Declared keys missing from the JSON keep
 * their defaults: null for strings, 0 for numbers and false for flags. Times stay as raw strings,
 * and LiveFileObject maps the type text to an enum.
 */
using System.Runtime.Serialization;

namespace SkydriveSDK.Json
{
    [DataContract()]
    public class JsonFolder
    {
        private string id;
        private string name;
        private string description;
        private string parent_id1;
        private string upload_location1;
        private int count1;
        private string link1;
        private string type1;
        private string created_time1;
        private string updated_time1;
        private long size1;
        private int comments_count1;
        private bool comments_enabled1;
        private bool is_embeddable1;
        private string source1;

        /// <summary>
        /// Only Id, Name and Description give an explicit key name; the rest use their own property
        /// name as the key, so renaming one of them changes which JSON key it reads.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember(Name = "name")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [DataMember(Name = "description")]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        [DataMember()]
        public string parent_id
        {
            get { return parent_id1; }
            set { parent_id1 = value; }
        }

        [DataMember()]
        public string upload_location
        {
            get { return upload_location1; }
            set { upload_location1 = value; }
        }

        [DataMember()]
        public int count
        {
            get { return count1; }
            set { count1 = value; }
        }

        [DataMember()]
        public string link
        {
            get { return link1; }
            set { link1 = value; }
        }

        /// <summary>
        /// Raw kind text such as "folder" or "photo", matched case-sensitively by LiveFileObject,
        /// where unlisted values become Other.
        /// </summary>
        [DataMember()]
        public string type
        {
            get { return type1; }
            set { type1 = value; }
        }

        /// <summary>
        /// Kept as the text the service sent; nothing here parses it into a DateTime.
        /// </summary>
        [DataMember()]
        public string created_time
        {
            get { return created_time1; }
            set { created_time1 = value; }
        }

        [DataMember()]
        public string updated_time
        {
            get { return updated_time1; }
            set { updated_time1 = value; }
        }

        /// <summary>
        /// This is a long, so sizes above int's 2,147,483,647 bytes still fit.
        /// </summary>
        [DataMember()]
        public long size
        {
            get { return size1; }
            set { size1 = value; }
        }

        [DataMember()]
        public int comments_count
        {
            get { return comments_count1; }
            set { comments_count1 = value; }
        }

        [DataMember()]
        public bool comments_enabled
        {
            get { return comments_enabled1; }
            set { comments_enabled1 = value; }
        }

        [DataMember()]
        public bool is_embeddable
        {
            get { return is_embeddable1; }
            set { is_embeddable1 = value; }
        }

        [DataMember()]
        public string source
        {
            get { return source1; }
            set { source1 = value; }
        }

        /// <summary>
        /// Returns the name alone, or null when the response had no name key.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
