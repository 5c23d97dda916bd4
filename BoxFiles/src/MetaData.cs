using Newtonsoft.Json;
using System.Collections.Generic;

namespace BoxFiles
{
    /// <summary>
    /// The metadata answer: the item itself, and for a folder asked with list=true its hash and
    /// children.
    /// </summary>
    public class MetaData : DropBoxItem
    {
        [JsonProperty("hash")]
        public string Hash { get; set; }
        [JsonProperty("contents")]
        public List<DropBoxItem> Contents { get; set; }
    }
}
