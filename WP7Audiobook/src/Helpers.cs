/*
 * Shared UI and storage helpers. They cover path splitting, ads shown only in trial or free mode,
 * XNA Guide message boxes, clearing isolated storage folders, and finding the page that hosts an
 * element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.GamerServices;
using System.Collections.Generic;
using System.Threading;
using System.IO.IsolatedStorage;
using System.IO;
using WelbeNex.WP7;
using Microsoft.Advertising.Mobile.UI;
using System.Windows.Threading;
using System.Device.Location;

namespace WP7Audiobook
{
    public static class Helpers
    {
        /// <summary>
        /// Returns the text before the last slash, so "/Emma/ch1.mp3" gives "/Emma". The path must
        /// contain a slash, because an index of -1 makes Substring throw.
        /// </summary>
        public static string GetDirectory(string path)
        {
            int last = path.LastIndexOf("/");
            return path.Substring(0, last);
        }


        /// <summary>
        /// Returns null unless the app runs in trial or free mode, so callers must allow for a
        /// missing control.
        /// </summary>
        public static AdControl AddAdControl()
        {

            AdControl _ads = null;
            if (CurrentInstanceSettings.Current.IsTrial || CurrentInstanceSettings.Current.IsFree)
            {
                String appId = "YOUR_APPLICATION_ID";
                String adUnitId = "YOUR_AD_UNIT_ID";
                    _ads = new AdControl(appId, adUnitId, true);
                    _ads.Width = 480;
                    _ads.Height = 80;
                _ads.ErrorOccurred += new EventHandler<Microsoft.Advertising.AdErrorEventArgs>(_ads_ErrorOccurred);

            }
            return _ads;

        }
        static void _ads_ErrorOccurred(object sender, Microsoft.Advertising.AdErrorEventArgs e)
        {
        }
        /// <summary>
        /// A null control is ignored. Otherwise the same trial-or-free check decides whether the
        /// control is shown or collapsed.
        /// </summary>
        public static void SetAdVisibility(AdControl _ads)
        {

            if (_ads != null)
            {
                if (CurrentInstanceSettings.Current.IsTrial || CurrentInstanceSettings.Current.IsFree)
                {
                    _ads.Visibility = Visibility.Visible;
                }
                else
                {
                    _ads.Visibility = Visibility.Collapsed;
                }
            }
        }
        public static void ShowInfoMessageBox(string Title, string Text)
        {
            ShowXNAMessageBox(Title, Text, "OK", null, null);
        }
        /// <summary>
        /// Blocks the calling thread, polling every 10 ms, until no Guide dialog is showing,
        /// because only one can be open at a time. The second button is added only when it is
        /// non-empty, and the first button gets focus.
        /// </summary>
        public static void ShowXNAMessageBox(string Title, string Text, String Button1, string Button2, AsyncCallback callback)
        {
            while (Guide.IsVisible)
            {
                Thread.Sleep(10);
            }
            List<String> buttons = new List<string>();
            buttons.Add(Button1);
            if(!string.IsNullOrEmpty(Button2))
                buttons.Add(Button2);
            
            Guide.BeginShowMessageBox(Title, Text, buttons, 0, MessageBoxIcon.None, callback, null);
           
        }
        /// <summary>
        /// Deletes the files directly inside the folder, then the folder itself; subfolders are not
        /// visited. If any step fails, a one-byte delete.txt marker file is written into the folder
        /// instead.
        /// </summary>
        public static void ClearDirectory(String path)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            if (store.DirectoryExists(path))
            {
                try
                {
                    String[] files = store.GetFileNames(path + "\\*");
                    foreach (String file in files)
                    {
                        store.DeleteFile(Path.Combine(path, file));
                    }
                    store.DeleteDirectory(path);
                }
                catch
                {
                    IsolatedStorageFileStream markerStream = store.CreateFile(path + "\\delete.txt");
                    markerStream.WriteByte(0);
                    markerStream.Close();
                }
            }
        }
        /// <summary>
        /// Walks up the visual tree until it reaches a PhoneApplicationPage. It returns null if the
        /// walk ends first, including when a parent is not a FrameworkElement.
        /// </summary>
        public static PhoneApplicationPage FindPage(FrameworkElement e)
        {
            FrameworkElement current = e;
            while (current != null && !(current is PhoneApplicationPage))
            {
                current = VisualTreeHelper.GetParent(current) as FrameworkElement;
            }
            return current as PhoneApplicationPage;
        }
    }
}
