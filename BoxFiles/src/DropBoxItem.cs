using Newtonsoft.Json;

namespace BoxFiles
{
    /// <summary>
    /// One file or folder as the Dropbox API describes it (metadata and fileops answers).
    /// </summary>
    public class DropBoxItem
    {
        [JsonProperty("size")]
        public string Size { get; set; }
        [JsonProperty("bytes")]
        public long Bytes { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("is_dir")]
        public bool IsDir { get; set; }
        [JsonProperty("modified")]
        public string Modified { get; set; }
        [JsonProperty("rev")]
        public string Rev { get; set; }
        [JsonProperty("thumb_exists")]
        public bool ThumbExists { get; set; }
        [JsonProperty("icon")]
        public string Icon { get; set; }
        [JsonProperty("root")]
        public string Root { get; set; }
    }
}
