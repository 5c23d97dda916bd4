using Newtonsoft.Json;

namespace BoxFiles
{
    /// <summary>
    /// A link to a file as the media and shares calls answer it.
    /// </summary>
    public class UrlItem
    {
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("expires")]
        public string Expires { get; set; }
    }
}
