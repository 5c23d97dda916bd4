/*
 * Unpacks a zip file passed from DownloadPage through DownloadSettings.Instance. On navigation, if
 * both a name and a stream are present, a background worker creates a book record named after the
 * file and opens the stream as a zip archive. If the archive contains title.txt, the book's title
 * and author are taken from its first two lines. saveFile copies a stream into isolated storage
 * and reports progress through eta.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using WelbeNex.WP7.Downloads;
using System.IO.IsolatedStorage;
using System.ComponentModel;
using WelbeNex.WP7;
namespace WP7Audiobook.Pages
{
  public partial class HandleDownloadedFile : PhoneApplicationPage
  {
    IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

    // Constructor
    public HandleDownloadedFile()
    {
      InitializeComponent();
    }
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      base.OnNavigatedTo(e);
      // Without both values there is nothing to unpack, so the page does nothing.
      if (DownloadSettings.Instance.Name == null || DownloadSettings.Instance.Stream == null)
        return;
      var bw = new BackgroundWorker();

      bw.DoWork += new DoWorkEventHandler(bw_DoWork);
      bw.RunWorkerAsync();
    }
    private void bw_DoWork(object sender, DoWorkEventArgs e)
    {
      using (var dc = new BookDataContext())
      {
        var bi = dc.CreateBook(DownloadSettings.Instance.Name);
        var zf = new ZipFile(DownloadSettings.Instance.Stream);
        string destName = DownloadSettings.Instance.Name;
        // Drops the extension, so "book.zip" becomes "book".
        int lastIdx = destName.LastIndexOf(".");
        if (lastIdx != -1)
          destName = destName.Substring(0, lastIdx);
        foreach (ZipEntry zfe in zf)
        {
          // The match ignores case but finds title.txt only at the archive root, because entry
          // names include their folder path.
          if (string.Compare(zfe.Name, "title.txt", StringComparison.OrdinalIgnoreCase) == 0)
          {
            var sr = new StreamReader(zf.GetInputStream(zfe));
            try
            {
              // If reading fails, any values already set are kept and the error is ignored; the
              // reader is closed in every case.
              var title = sr.ReadLine();
              var author = sr.ReadLine();
              bi.Title = title;
              bi.Author = author;
              destName = title;
            }
            catch (Exception)
            {
            }
            finally
            {
              sr.Close();
            }
          }
        }
        // Closing the zip file closes the download stream it owns.
        zf.Close();
      }

    }
    private void saveFile(string name, Stream s, long estLength)
    {
      eta.StartTracking();
      var buffer = new byte[1000];
      int length;
      // The maximum is the caller's estimate, so the final value can differ from it; each progress
      // update is queued to the UI thread.
      Dispatcher.BeginInvoke(() => { eta.Maximum = estLength; });

      var fileStream = iso.CreateFile(name);
      double totalRead = 0;
      // Write the response to the Isolated Storage File.
      while ((length = s.Read(buffer, 0, buffer.Length)) != 0)
      {
        fileStream.Write(buffer, 0, length);
        totalRead += length;
        Dispatcher.BeginInvoke(() => { eta.Value = totalRead; });
      }
      // Both streams are closed here, so the caller must not reuse s.
      s.Close();
      fileStream.Close();
      eta.EndTracking();
    }
  }
}
