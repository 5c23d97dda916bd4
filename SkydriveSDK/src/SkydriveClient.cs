using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Live;
using System.Runtime.Serialization.Json;
using SkydriveSDK.Json;
using System.IO;
using System.Threading.Tasks;


namespace SkydriveSDK
{
    /// <summary>
    /// Name and Path are both set to the folder id by GetFolder.
    /// </summary>
    internal class SkydriveHistory
    {
        private string name;
        private string path;

        internal string Name
        {
            get { return name; }
            set { name = value; }
        }

        internal string Path
        {
            get { return path; }
            set { path = value; }
        }

        internal SkydriveHistory(string Name, string Path)
        {
            this.Name = Name;
            this.Path = Path;
        }
    }

    public class SkydriveClient
    {
        private LiveConnectSession _session;
        /// <summary>
        /// Every GetFolder call pushes the id it was given, so the top is the folder now shown.
        /// </summary>
        private Stack<SkydriveHistory> folders = new Stack<SkydriveHistory>();


        public SkydriveClient(LiveConnectSession Session)
        {
            _session = Session;
        }

        public Task<List<LiveFileObject>> GoUp()
        {
            // Needs at least two entries, the current folder and the one before it; otherwise null
            // is returned, not a task, so callers must check.
            if (folders.Count > 1)
            {
                // Drops the current folder, then pops the previous one, because GetFolder pushes
                // it back again.
                folders.Pop();
                SkydriveHistory folder = folders.Pop();
                return GetFolder(folder.Path);
            }

            return null;
        }

        public Task<List<LiveFileObject>> GetFolder(string id)
        {
            // Only ids starting with "folder" and the root "me/skydrive" are accepted.
            if (!id.StartsWith("folder") && id != "me/skydrive")
            {
                throw new ArgumentException("id not a folder");
            }
            // Pushed after the check, so a rejected id never sits on the stack for GoUp to pop.
            folders.Push(new SkydriveHistory(id, id));
           
            LiveConnectClient client = new LiveConnectClient(_session);

            var tcs = new TaskCompletionSource<List<LiveFileObject>>();

            client.GetCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    tcs.TrySetException(e.Error);
                    return;
                }

                // The id passed as user state in GetAsync comes back here, so the parent entry can
                // point at it.
                string userState = e.UserState as string;
                //load our folder into an object
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Root));
                
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(e.RawResult);
                MemoryStream mem = new MemoryStream(buffer);
                Root resultObject = ser.ReadObject(mem) as Root;

                //create a new list that we're going to send back to the consumer
                List<LiveFileObject> items = new List<LiveFileObject>();
                
                // The root "me/skydrive" has no "!", so it gets no ".." entry. Its Id is the
                // current folder, so GoUp, not that id, moves up a level.
                if (userState.Contains("!"))
                {
                    //add the folder to the top of the list
                    items.Add(new LiveFileObject(userState));
                }

                //add all of the folder contents to the list
                foreach (JsonFolder data in resultObject.data)
                {
                    items.Add(new LiveFileObject(data));
                }

                //tell the consumer that the task is completed
                tcs.TrySetResult(items);
            };

            client.GetAsync(id + "/files", id);

            //return the asyc task object
            return tcs.Task;
        }
    }
}
