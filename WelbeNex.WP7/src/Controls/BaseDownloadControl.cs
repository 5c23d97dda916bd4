/*
 * A user control base that downloads a URL into memory while driving an ETAProgressBar, and
 * reports the result through events. startDownloadWithResult either raises ZipFileRequested for a
 * zip path when the queue setting is on, returning null, or sends an HttpWebRequest. It also takes
 * a file name from the URL path, and then handleWebResponse copies the response into a
 * MemoryStream. startDownload wraps this and raises DownloadCompleted only for a non-null result.
 * The _eta, name and Tag fields hold the values of the last download started, and
 * handleWebResponse reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelbeNex.WP7.Downloads;
using System.IO;
using System.Net;

namespace WelbeNex.WP7.Controls
{
    public class BaseDownloadControl : UserControl
    {
        public string Dir
        {
            get { return _dir; }
            set { _dir = value; }
        }
        /// <summary>
        /// Public backing field for Dir, starting as ".".
        /// </summary>
        public string _dir = ".";

        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        public event EventHandler<DownloadCompletedEventArgs> ZipFileRequested;

        string name;
        /// <summary>
        /// Inside this class this.Tag refers to this private field, which hides the inherited
        /// FrameworkElement.Tag, so the caller's tag never reaches the control's own Tag property.
        /// </summary>
        object Tag = null;

        protected void OnZipFileRequested( Uri Source, string Name )
        {
            if ( ZipFileRequested != null )
            {
                // The event carries the Name argument, and has no stream or tag.
                ZipFileRequested( this, new DownloadCompletedEventArgs( Source, "", Name, null, null ) );
            }
        }

        protected ETAProgressBar _eta;

        private void setETAVisibility( bool visible )
        {
            // The visibility change is queued on the UI thread through the Dispatcher, so it runs
            // after the current work finishes.
            Dispatcher.BeginInvoke(delegate()
            {
                if ( visible )
                {
                    _eta.Visibility = Visibility.Visible;
                }
                else
                {
                    _eta.Visibility = Visibility.Collapsed;
                }
            } );
                
        }

        protected void startDownload( string url, ETAProgressBar eta )
        {
            startDownload( url, eta, null );
        }

        protected async void startDownload( string url, ETAProgressBar eta, object Tag )
        {
            // A null result means the zip was diverted or the body came up short, so no
            // DownloadCompleted is raised.
            DownloadCompletedEventArgs ev=  await startDownloadWithResult( url, eta, Tag );
            if ( ev != null&&DownloadCompleted!=null)
            {
                DownloadCompleted( this, ev );
            }
        }

        protected async Task<DownloadCompletedEventArgs> startDownloadWithResult( string url, ETAProgressBar eta,  object Tag )
        {
            
            _eta = eta;
            this.Tag = Tag;
            Uri u = new Uri( url );
            // Matches any path that ends in the letters zip, in any case; when that is true and
            // the setting is on, no request is sent.
            if ( u.AbsolutePath.EndsWith( "zip", StringComparison.OrdinalIgnoreCase ) && DownloadSettings.Current.SendZipToQueue )
            {
                OnZipFileRequested( u, Path.GetFileName( u.AbsolutePath ) );
                setETAVisibility( false );
                return null;
            }
            else
            {
                HttpWebRequest req = WebRequest.CreateHttp( url );
                req.AllowReadStreamBuffering = true;
                // The bar stays indeterminate until the response supplies a length.
                eta.IsIndeterminate = true;
                eta.Maximum = 1;
                setETAVisibility( true );

                string[] urlparts = u.AbsolutePath.Split( '/' );
                if ( urlparts.Length == 1 )
                {
                    this.name = u.AbsolutePath;
                }
                else
                {
                    List<string> lst = new List<string>( urlparts );

                    // A trailing slash leaves an empty last segment, so the one before it is used:
                    // "/files/song.zip" gives "song.zip", and "/files/" gives "files".
                    if ( lst.Last().Length > 0 )
                    {
                        this.name = lst.Last();
                    }
                    else
                    {
                        this.name = lst[lst.Count - 2];
                    }
                }
                var response = await req.GetResponseAsync() as HttpWebResponse;
                using ( response )
                    return handleWebResponse( req, response );

            }
        }

        private DownloadCompletedEventArgs handleWebResponse( HttpWebRequest req, HttpWebResponse res )
        {
            // Maximum takes ContentLength, which is -1 when the server sends no length; the
            // completeness check below then passes for any byte count.
            _eta.StartTracking();
            _eta.Minimum = 0;
            _eta.Maximum = res.ContentLength;
            _eta.IsIndeterminate = false;

            Stream s = res.GetResponseStream();
            byte[] buffer = new byte[ 1000 ];

            int bytesRead;
            long totalRead = 0;

            MemoryStream mem = new MemoryStream();
            // Reads in 1000-byte chunks, and the running total becomes the bar's Value after each
            // chunk.
            while ( ( bytesRead = s.Read( buffer, 0, buffer.Length ) ) != 0 )
            {
                mem.Write( buffer, 0, bytesRead );
                totalRead += bytesRead;
                _eta.Value = totalRead;
            }
            _eta.EndTracking();
            Dispatcher.BeginInvoke(delegate() { _eta.IsIndeterminate = true; _eta.Visibility = Visibility.Collapsed; });

            if ( totalRead >= res.ContentLength )
            {
                // Rewinds the buffer so that handlers read the body from its first byte.
                mem.Position = 0;
                return new DownloadCompletedEventArgs( req.RequestUri, "", this.name, mem, this.Tag );
            }
            // Fewer bytes than the announced length produce null and no event.
            return null;
        }


    }
}
