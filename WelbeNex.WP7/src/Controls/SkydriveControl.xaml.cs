/*
 * A browser for the user's SkyDrive that lists folders and playable media and starts downloads.
 * Once the sign-in button reports a connected session, a SkydriveClient is made from it, the
 * button is hidden and the root folder is loaded. Choosing a folder entry loads that folder, or
 * the parent for the ".." entry, and shows only folders and media whose extension DownloadSettings
 * accepts; choosing a file hands its trimmed source address to startDownload.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Live;
using Microsoft.Live.Controls;
using SkydriveSDK;
using WelbeNex.WP7.Downloads;

namespace WelbeNex.WP7.Controls
{
    public partial class SkydriveControl : BaseDownloadControl
    {
        #region Private Data

        LiveConnectSession session;
        SkydriveClient _skydrive;

        #endregion

        public SkydriveControl()
        {

            InitializeComponent();
        }

        private void btnSignin_SessionChanged(object sender, LiveConnectSessionChangedEventArgs e)
        {
            // Sessions that are null or not connected are ignored, so the client stays unset until
            // sign-in succeeds.
            if (e.Session != null && e.Session.Status == LiveConnectSessionStatus.Connected)
            {
                session = e.Session;
                _skydrive = new SkydriveClient(e.Session);
                btnSignin.Visibility = Visibility.Collapsed;
                getRoot();
            }
        }

        private async void getRoot()
        {
            eta.Show(true);
            // The root list goes into DataContext, while later folder lists replace ItemsSource.
            var rootItems = await _skydrive.GetFolder("me/skydrive");
            lbItems.DataContext = rootItems;
            eta.Hide();
        }

        private async void lbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LiveFileObject lfoSelected = lbItems.SelectedItem as LiveFileObject;
            if (lfoSelected != null)
            {
                if (lfoSelected.IsFolder())
                {
                    eta.Show(true);
                    System.Collections.Generic.List<LiveFileObject> lfos;
                    
                    if (lfoSelected.Name == "..")
                    {
                        lfos = await _skydrive.GoUp();
                    }
                    else
                    {
                        lfos = await _skydrive.GetFolder(lfoSelected.Id);
                    }
                    System.Collections.Generic.List<LiveFileObject> foldersandmedias = new System.Collections.Generic.List<LiveFileObject>();
                    foreach (LiveFileObject lfo in lfos)
                    {
                        // Audio and video with an extension that is not accepted are skipped;
                        // folder types and any other type are kept.
                        switch (lfo.Type)
                        {
                            case LiveObjectType.Video:
                            case LiveObjectType.Audio:
                                if (!DownloadSettings.Instance.CheckForValidExtension(lfo.Name))
                                    continue;
                                break;
                            case LiveObjectType.Folder:
                            case LiveObjectType.Album:
                            case LiveObjectType.Parent:
                            case LiveObjectType.MyDocumentsFolder:
                                break;
                        }
                        foldersandmedias.Add(lfo);
                    }
                    eta.Hide();
                    lbItems.ItemsSource = foldersandmedias;
                }
                else
                {
                    string source = lfoSelected.JsonFolder.source;
                    int colonIndex = source.LastIndexOf(':');
                    // Keeps everything before the last colon, e.g. "a:b:c" becomes "a:b".
                    source = source.Substring(0, colonIndex);
                    startDownload(source, eta, lfoSelected.JsonFolder.parent_id);
                    // Clearing the selection lets the same file be picked again; the
                    // SelectionChanged this raises finds no item and does nothing.
                    lbItems.SelectedItem = null;
                }
            }
        }
    }
}
