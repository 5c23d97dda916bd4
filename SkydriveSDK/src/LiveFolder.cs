/*
 * A subclass that adds nothing to LiveFileObject and only forwards a parsed entry.
 */
using SkydriveSDK.Json;

namespace SkydriveSDK
{
    public class LiveFolder : LiveFileObject
    {
        internal LiveFolder(JsonFolder JsonObject)
            : base(JsonObject)
        {
        }
    }
}
