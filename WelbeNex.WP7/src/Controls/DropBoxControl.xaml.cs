using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading.Tasks;

using AppLimit.CloudComputing.SharpBox.StorageProvider.WP7;
using AppLimit.CloudComputing.SharpBox;
using WelbeNex.WP7.Downloads;
using System.Windows.Media.Imaging;
using DropBoxy;
using DropBoxy.Models;



namespace WelbeNex.WP7.Controls
{
    public partial class DropBoxControl : BaseDownloadControl
    {
        MyDropBoxClient_SharpBox _sharpboxClient = MyDropBoxClient_SharpBox.Current;
        MyDropBoxClient_DropBoxy _dropboxyClient = new MyDropBoxClient_DropBoxy();

        public DropBoxControl()
            : base()
        {
            InitializeComponent();

            // A WhichDropbox value that is neither client stops construction with an
            // ArgumentException.
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
            {
                if (_sharpboxClient.ReadyForLogin)
                    GetMetadataAtStartup();
                else
                {
                    //o/w we need to login
                    pnlLogin.Visibility = Visibility.Visible;
                }
            }
            else if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy)
            {
                if (_dropboxyClient.ReadyForLogin)
                {
                    // The Dropboxy login is started without waiting for it before metadata is
                    // requested.
                    _dropboxyClient.login();
                    showProgressBar(true, true);
                    GetMetadataAtStartup();
                }
                else
                {
                    pnlLogin.Visibility = Visibility.Visible;
                }
            }
            else
            { throw new ArgumentException("Need to setup WhichDropbox"); }
        }

        /// <summary>
        /// async void so it can be started from the constructor; errors are not seen by the caller,
        /// and only those of the root listing are caught (the Sharpbox login's are not).
        /// </summary>
        public async void GetMetadataAtStartup()
        {
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
            {
                await _sharpboxClient.login();
                showProgressBar(true, true);
                try
                {
                    await GetMetadata("");
                }
                catch (Exception)
                {
                    MessageBox.Show("Can't retrieve Dropbox Info");
                }
            }
            else if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy)
            {
                try
                {
                    // An empty path asks for the root folder.
                    await GetMetadata("");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Can't retrieve Dropbox Info");
                }
            }
        }

        private async Task<bool> GetMetadata(string path)
        {
            // Paths holding "(" or ")" are refused here with a message and false, before any
            // request or change to the list.
            if (path.Contains("(") || path.Contains(")"))
            {
                MessageBox.Show("Cannot currently access Dropbox paths with Parentheses. Please rename and try again");
                return false;
            }
            showProgressBar(true, true);

            MetaData metadata = null;
            ICloudFileSystemEntry entry = null;
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
                entry = await _sharpboxClient.GetMetadata(path);
            else
                metadata = await _dropboxyClient.GetMetadata(path);

            showProgressBar(false, true);//turn off progress bar for now. Update text.

            List<ListBoxItem> sortedItems = new List<ListBoxItem>();
            // The list is cleared only after the metadata call returns, so the old listing stays
            // visible while it loads and is kept if GetMetadata throws.
            lbItems.Items.Clear();

            showProgressBar(false, true); //just in case we don't see any directories below and this is turned off... or it takes too long to get there

            ICloudDirectoryEntry dirEntry = null;
            // The Sharpbox entry is a folder unless the path names a file or nothing; then dirEntry
            // is null and listing its children fails below.
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
            {
                dirEntry = entry as ICloudDirectoryEntry;
                //if directory is "/" parent is null
                if (dirEntry != null && dirEntry.Parent != null)
                {
                    ListBoxItem upItem = this.createListBoxItem("..", "/images/dark/appbar.back.rest.png", path);
                    lbItems.Items.Add(upItem);
                }
            }
            else if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy && metadata.Path != "")
            {
                ListBoxItem upItem = this.createListBoxItem("..", "/images/dark/appbar.back.rest.png", path);
                lbItems.Items.Add(upItem);
            }

            // A failure while listing children is reported, leaving whatever rows were already
            // added, and the method returns false.
            try
            {
                if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
                {
                    //for each directory, we need to do these things
                    var children = await dirEntry.GetChildrenAsync();
                    // Folders go straight into the list while files are held in sortedItems, so
                    // all folders appear before all files.
                    foreach (ICloudFileSystemEntry child in children)
                    {
                        if (child is ICloudDirectoryEntry)
                        {
                            ListBoxItem folderItem = this.createListBoxItem(child.Name, "/images/dark/appbar.folder.rest.png", child);
                            lbItems.Items.Add(folderItem);
                        }
                        else if (DownloadSettings.Instance.CheckForValidExtension(child.Name))
                        {
                            ListBoxItem fileItem = this.createListBoxItem(child.Name, "/images/dark/appbar.save.rest.png", child);
                            sortedItems.Add(fileItem);
                        }
                    }
                }
                else if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy)
                {
                    foreach (MetaData child in metadata.Contents)
                    {
                        if (child.Is_Dir)
                        {
                            ListBoxItem folderItem = this.createListBoxItem(child.Path, "/images/dark/appbar.folder.rest.png", child);
                            lbItems.Items.Add(folderItem);
                        }
                        else if (DownloadSettings.Instance.CheckForValidExtension(child.Path))
                        {
                            ListBoxItem fileItem = this.createListBoxItem(child.Path, "/images/dark/appbar.save.rest.png", child);
                            sortedItems.Add(fileItem);
                        }
                    }
                }

                // Files are appended only after every folder has been added, keeping folders at
                // the top.
                foreach (var sortedItem in sortedItems)
                {
                    //we have to add items after folders in dropbox
                    lbItems.Items.Add(sortedItem);
                }

            }
            catch
            {
                MessageBox.Show("Can't retrieve Dropbox Info");
                return false;
            }
            
            return true;
        }


        private void showProgressBar(bool visible, bool isIndeterminate)
        {
            if (visible)
            {
                this.eta.Visibility = System.Windows.Visibility.Visible;
                this.eta.IsIndeterminate = isIndeterminate;
            }
            else
            {
                this.eta.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public event EventHandler TokenRetrieved;

        private async void downloadFile(string filepath)
        {
            showProgressBar(true, false);

            //NOTE: Downloading a single file with an apostrophe messes this up
            string path = filepath;
            // An apostrophe in the path is sent percent-encoded as %27 because an unencoded
            // apostrophe breaks downloading a single file.
            path = path.Replace("'", "%27");

            string urlToDownload;
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
                urlToDownload = await _sharpboxClient.GetPathForDownloadAsync(path);
            else
                urlToDownload = _dropboxyClient.GetPathForDownload(path);

            // The progress bar is passed in so the download can report into it; it was switched to
            // determinate mode just above.
            base.startDownload(
                urlToDownload, eta);

            // This collapses the bar immediately after the download is started, before it has
            // necessarily finished.
            showProgressBar(false, false);
        }

        /// <summary>
        /// The path argument is used only for display text: the part after the last "/" is shown,
        /// e.g. "/docs/a.txt" shows "a.txt" and ".." shows "..". The tag is what the selection
        /// handler acts on.
        /// </summary>
        ListBoxItem createListBoxItem(string path, string imagePath, object tag)
        {
            ListBoxItem item = new ListBoxItem();
            item.Tag = tag;

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;

            Image menuImage = new Image();
            menuImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Relative));

            panel.Children.Add(menuImage);

            TextBlock menuText = new TextBlock();
            // LastIndexOf gives -1 when there is no "/", so Substring(0) shows the whole string.
            int pos = path.LastIndexOf("/");
            menuText.Text = path.Substring(pos + 1);

            panel.Children.Add(menuText);

            item.Content = panel;
            return item;
        }

        private async void lbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires when the list is cleared and items are removed, so only
            // additions are acted on.
            if (e.AddedItems.Count != 0)
            {
                //get listboxitem that was clicked
                ListBoxItem lbi = e.AddedItems[0] as ListBoxItem;
                if (lbi != null)
                {
                    // The row's tag tells the cases apart: a file-system entry or MetaData means a
                    // folder or file, and a string means the ".." row.
                    if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
                    {
                        //if our listboxitem reflects a dropbox directory
                        ICloudFileSystemEntry fileSystem = lbi.Tag as ICloudFileSystemEntry;
                        if (fileSystem != null)
                        {
                            //if it's a directory, update it's contents
                            if (fileSystem is ICloudDirectoryEntry)
                            {
                                await GetMetadata(fileSystem.GetFullPath());
                            }
                            //else, it's a file, so try to download it
                            else
                            {
                                downloadFile(fileSystem.GetFullPath());
                            }
                        }
                            //else its a path "..", so we aren't clicking on listboxitem
                        else if (lbi.Tag is string)
                        {
                            string containerName = lbi.Tag as string;

                            //get the order number that "/" appears at,
                            int i = containerName.LastIndexOf("/");
                            //we're at the root so we can't go any lower
                            string front = null;
                            // With no "/" at all the path is treated as already at the root, so ""
                            // is requested instead of passing -1 to Substring.
                            if (i == -1)
                            {
                                front = "";
                            }
                            else
                            {
                                front = containerName.Substring(0, i);
                            }

                            await GetMetadata(front);
                        }
                    }
                    else if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy)
                    {
                        //if our listboxitem reflects a dropbox directory
                        MetaData metadata = lbi.Tag as MetaData;
                        if (metadata != null)
                        {
                            //if it's a directory, update it's contents
                            if (metadata.Is_Dir)
                            {
                                await GetMetadata(metadata.Path);
                            }
                                //else, it's a file, so try to download it
                            else
                            {
                                downloadFile(metadata.Path);
                            }
                        }
                        //else its a path "..", so we aren't clicking on listboxitem
                        else if (lbi.Tag is string)
                        {
                            string containerName = lbi.Tag as string;

                            //get the order number that "/" appears at,
                            int i = containerName.LastIndexOf("/");

                            string front = containerName.Substring(0, i);

                            await GetMetadata(front);
                        }
                    }
                        

                }

            }
        }

        private async void btnRetreiveToken_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when either field is empty; no status text is set and no request is
            // made.
            if (string.IsNullOrEmpty(tbUsername.Text) || string.IsNullOrEmpty(tbPassword.Password))
                return;

            tbTokenStatus.Text = "Retrieving token";
            try
            {
                bool loginResult;
                if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
                    loginResult = await _sharpboxClient.getToken(tbUsername.Text, tbPassword.Password);
                else
                    loginResult = await _dropboxyClient.getToken(tbUsername.Text, tbPassword.Password);
                // A false result returns quietly, leaving the login panel shown and the status
                // text at "Retrieving token".
                if (loginResult == false)
                    return;

                pnlLogin.Visibility = Visibility.Collapsed;

                //so we can download now! Trigger Event for those waiting on tokens
                if (TokenRetrieved != null)
                    TokenRetrieved(this, EventArgs.Empty);

                // The root is listed here only when the app is not set to navigate back after
                // valid credentials, since the user then stays on this control to pick a file or
                // folder.
                if (DownloadSettings.Current.NavigateBackOnValidCredentials == false)
                {
                    // we can't navigate back in our application since the user can click on a directory or file
                    await GetMetadata("");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return;
        }

        /// <summary>
        /// Either client's sign-in failure gives user feedback; only a Dropboxy DropboxException
        /// carries a message of its own.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (DownloadSettings.Instance.WhichDropbox == DropboxClient.Dropboxy || DownloadSettings.Instance.WhichDropbox == DropboxClient.Sharpbox)
            {
                DropboxException exception = ex as DropboxException;
                if (exception != null)
                {
                    System.Windows.MessageBox.Show("Can't retrieve token.\r\n" + exception.Message);
                }
                else
                {
                    System.Windows.MessageBox.Show("Can't retrieve token. Ensure you have a valid connection.");
                }

                // The fields are wiped so the user starts the sign-in over after a failure.
                tbTokenStatus.Text = "";
                tbUsername.Text = "";
                tbPassword.Password = "";
                showProgressBar(false, false);
            }
        }

        private void tbUsername_KeyDown(object sender, KeyEventArgs e)
        {
            // Some keyboards report Enter as Key.Unknown with platform code 10, so both forms are
            // accepted.
            if (e.Key == Key.Enter || (e.Key == Key.Unknown && e.PlatformKeyCode == 10))
            {
                //change focus to password bar
                tbPassword.Focus();
            }
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || (e.Key == Key.Unknown && e.PlatformKeyCode == 10))
            {
                //change focus to next element on panel
                btnRetreiveToken.Focus();

                //user hit enter so let's retrieve token
                btnRetreiveToken_Click(this, new RoutedEventArgs());
            }
        }

    }
}
