/*
 * Top-level shape of a listing response, whose entries arrive as a JSON array under the key data.
 */
using System.Runtime.Serialization;

namespace SkydriveSDK.Json
{
    [DataContract()]
    public class Root
    {
        private JsonFolder[] data1;
        [DataMember()]
        public JsonFolder[] data
        {
            get { return data1; }
            set { data1 = value; }
        }
    }
}
