using Newtonsoft.Json;

namespace BoxFiles
{
    /// <summary>
    /// The account/info answer.
    /// </summary>
    public class AccountInfo
    {
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }
        [JsonProperty("uid")]
        public long Uid { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("referral_link")]
        public string ReferralLink { get; set; }
        [JsonProperty("quota_info")]
        public QuotaInfo QuotaInfo { get; set; }
    }

    /// <summary>
    /// Bytes used in shared folders, the quota, and bytes used outside shared folders.
    /// </summary>
    public class QuotaInfo
    {
        [JsonProperty("shared")]
        public long Shared { get; set; }
        [JsonProperty("quota")]
        public long Quota { get; set; }
        [JsonProperty("normal")]
        public long Normal { get; set; }
    }
}
