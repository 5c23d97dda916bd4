/*
 * A subclass that adds nothing to LiveFileObject and only forwards a parsed entry.
 */
using SkydriveSDK.Json;

namespace SkydriveSDK
{
    public class LiveFile : LiveFileObject
    {
        internal LiveFile(JsonFolder JsonObject)
            : base(JsonObject)
        {
        }
    }
}
