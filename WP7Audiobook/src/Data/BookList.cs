/*
 * Serializable record of the current book's index, possibly null, and whether it was playing.
 */
using System.Runtime.Serialization;

namespace WP7Audiobook.Data
{
    [DataContract]
    public class BookList
    {
        [DataMember]
        public int? CurrentBook { get; set; }

        [DataMember]
        public bool CurrentBookPlaying { get; set; }
    }
}
