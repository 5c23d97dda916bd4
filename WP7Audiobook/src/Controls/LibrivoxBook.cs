/*
 * Holds one catalog entry as a bindable object. Each property setter hands its own name, the new
 * value and its backing field by reference to the base class's setValue. The constructor splits
 * the display name into author and title.
 */
using System;
using System.Collections.Generic;
using WelbeNex.WP7;

namespace WP7Audiobook.Controls
{
    public class LibrivoxBook : NotifySettingsBase
    {
        string _name;
        public string Name
        {
            get { return _name; }
            set { setValue("Name", value, ref _name); }
        }
        string _title;

        public string Title
        {
            get { return _title; }
            set { setValue("Title", value, ref _title); }
        }
        string _author;

        public string Author
        {
            get { return _author; }
            set { setValue("Author", value, ref _author); }
        }
        string _url;

        public string Url
        {
            get { return _url; }
            set { setValue("Url", value, ref _url); }
        }
        string _details;

        public string Details
        {
            get { return _details; }
            set { setValue("Details", value, ref _details); }
        }
        List<string> _files_64k;

        public List<string> Files_64K
        {
            get { return _files_64k; }
            set { setValue("Files_64K", value, ref _files_64k); }
        }
        string _imageUrl;

        public string ImageUrl
        {
            get { return _imageUrl; }
            set { setValue("ImageUrl", value, ref _imageUrl); }
        }
        string _rssUrl;

        public string RSSUrl
        {
            get { return _rssUrl; }
            set { setValue("RSSUrl", value, ref _rssUrl); }
        }

        public LibrivoxBook(string Name, string Url)
        {
            this.Name = Name;
            this.Url = Url;
            // The author is the text before the first period and the title is everything after it,
            // both trimmed: "Doe, Jane. My Book" gives author "Doe, Jane" and title "My Book". A
            // name with no period becomes the whole title, with author "Unknown". A null name
            // throws here. These fields are set directly rather than through setValue.
            int pos = Name.IndexOf(".");
            if (pos != -1)
            {
                _author = (Name.Substring(0, pos).Trim());
                _title = (Name.Substring(pos + 1).Trim());
            }
            else
            {
                _title = Name;
                _author = "Unknown";
            }

            // Quotes are stripped from the title only, after the split, so Name keeps them.
            _title = _title.Replace("\"", ""); // remove double quotes
            // The list starts empty so that the details scan can append links to it.
            Files_64K = new List<string>();
        }
       

        public override string ToString()
        {
            // The list shows the raw catalog name, not the split title and author.
            return Name;
        }
    }
}
