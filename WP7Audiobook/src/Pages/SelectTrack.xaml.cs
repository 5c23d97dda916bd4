/*
 * Lists the current book's files so the user can pick one, then hands the choice to the player and
 * returns to the previous page. TrackSelectionTrack wraps each BookFileInfo with a 1-based number
 * and labelled text for binding. The page rebuilds the list on each visit, preselects the book's
 * current file and reacts only to a later change of selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using MangoAudiobookPlayback;

namespace WP7Audiobook.Pages
{
    public class TrackSelectionTrack
    {
        public BookFileInfo File { get; set; }
        public int Index { get; set; }
        public TrackSelectionTrack(int Index, BookFileInfo File)
        {
            this.Index = Index;
            this.File = File;
        }

        public override string ToString()
        {
            return string.Format("Track {0}", Index);
        }
        public string FileName { get { return "Filename: " + File.FileName; } }
        public string Description { get { return "Desc: " + File.Description; } }

    }

	public partial class SelectTrack : PhoneApplicationPage
	{
		public SelectTrack()
		{
			InitializeComponent();
		}

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {

            base.OnNavigatedTo(e);
            using (BookDataContext bdc = new BookDataContext())
            {
                BookInfo bi = bdc.GetCurrentBook();
                
                if (bi == null)
                    return;
                List<TrackSelectionTrack> list = new List<TrackSelectionTrack>();
                List<BookFileInfo> bfis = bdc.GetFilesForBook(bi.BookId);
                for (int i = 0; i < bfis.Count; i++)
                {
                    list.Add(new TrackSelectionTrack(i + 1, bfis[i]));
                }
                // A page navigated to again (after an app switch) is still subscribed; the new list
                // and its selection are set without it.
                lbFiles.SelectionChanged -= lbFiles_SelectionChanged;
                lbFiles.DataContext = list;
                // CurrentFile is 0-based like SelectedIndex; an index past the last file selects
                // the last one.
                lbFiles.SelectedIndex = Math.Min(bi.CurrentFile, bfis.Count - 1);
                lbFiles.SelectionChanged += new SelectionChangedEventHandler(lbFiles_SelectionChanged);
            }
        }

        void lbFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is 0-based, while the list shows Track 1 for the first file.
            MangoAudiobookPlayback.AudioPlayer.SetNewTrack(lbFiles.SelectedIndex);
            NavigationService.GoBack();
        }
    }
}
