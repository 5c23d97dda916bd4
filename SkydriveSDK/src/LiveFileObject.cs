/*
 * Turns one parsed listing entry into a browsable item with a name, an id and a LiveObjectType, or
 * builds a synthetic ".." entry that holds only a folder id. The constructor matches the entry's
 * type string once to set the type. IsFolder then sorts the enum into containers and leaf items,
 * and throws for any value it doesn't list. ToString joins the type and name for display.
 */
using System;
using System.IO;
using Microsoft.Live;
using SkydriveSDK.Json;

namespace SkydriveSDK
{
    /// <summary>
    /// Folder, Album and Parent count as folders in IsFolder; File, Photo, Audio, Video and Other do not.
    /// </summary>
    public enum LiveObjectType : short
    {
        Folder,
        File,
        Photo,
        Album,
        Other,
        Parent,
        Video,
        Audio,
        MyDocumentsFolder
    }

    public class LiveFileObject
    {
        private LiveObjectType type;
        private string name;
        private string id;
        /// <summary>
        /// Null for the ".." entry, so code that reads entry details must check it first.
        /// </summary>
        private JsonFolder jsonFolder;

        public LiveObjectType Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public JsonFolder JsonFolder
        {
            get { return jsonFolder; }
            set { jsonFolder = value; }
        }

        /// <summary>
        /// Builds the back-navigation entry: FolderId becomes Id, and no JSON backs it.
        /// </summary>
        internal LiveFileObject(string FolderId)
        {
            JsonFolder = null;
            Id = FolderId;
            Name = "..";
            Type = LiveObjectType.Parent;
        }

        /// <summary>
        /// Name and Id are copied once here, so later edits to the JsonFolder's properties don't
        /// reach them.
        /// </summary>
        internal LiveFileObject(JsonFolder JsonObject)
        {
            JsonFolder = JsonObject;
            Name = JsonObject.Name;
            Id = JsonObject.Id;
            // The match is case-sensitive, so "Folder" or a null type falls to default and becomes
            // Other, as does any unlisted kind such as "notebook".
            switch (JsonObject.type)
            {
                case "folder":
                    Type = LiveObjectType.Folder;
                    break;

                case "file":
                    Type = LiveObjectType.File;
                    break;

                case "photo":
                    Type = LiveObjectType.Photo;
                    break;

                case "album":
                    Type = LiveObjectType.Album;
                    break;

                case "audio":
                    Type = LiveObjectType.Audio;
                    break;

                case "video":
                    Type = LiveObjectType.Video;
                    break;

                default:
                    Type = LiveObjectType.Other;
                    break;
            } 
        }

        public bool IsFolder()
        {
            switch (Type)
            {
                case LiveObjectType.Folder:
                case LiveObjectType.Album:
                case LiveObjectType.Parent:
                    return true;
 
                // These labels have no body of their own and share the return false below with
                // Other.
                case LiveObjectType.File:
                case LiveObjectType.Photo:
                case LiveObjectType.Audio:
                case LiveObjectType.Video:
     
                case LiveObjectType.Other:
                    return false;
                 
                // Only reached by MyDocumentsFolder, which nothing sets, or a value cast into the enum.
                default:
                    throw new ArgumentException("Should never get here!");
            }
        }

        /// <summary>
        /// Uses the enum name, giving for example "Album:Holiday", or "Parent:.." for the back
        /// entry.
        /// </summary>
        public override string ToString()
        {
            return Type + ":" + Name;
        }
    }
}
