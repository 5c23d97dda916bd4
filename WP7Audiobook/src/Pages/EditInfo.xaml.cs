using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using WelbeNex.WP7;
namespace WP7Audiobook.Pages
{
  public partial class EditInfo : PhoneApplicationPage
  {
    // Constructor
    public EditInfo()
    {
      InitializeComponent();
      WelbeNex.WP7.Helpers.SetTransition(this);
    }
    BookDataContext dc;
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      base.OnNavigatedTo(e);
      string bookIdString;
      // selectedItem carries the book id. int.Parse throws if it is not a whole number.
      if (NavigationContext.QueryString.TryGetValue("selectedItem", out bookIdString))
      {
        int bookId = int.Parse(bookIdString);
        dc = new BookDataContext();
        DataContext = dc.Books.Where(b=> b.BookId == bookId).FirstOrDefault();
      }
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
      base.OnNavigatedFrom(e);
      // TextBox bindings update their source on lost focus. Moving focus between the boxes pushes
      // pending edits into the book before it is saved.
      tbTitle.Focus();
      tbAuthor.Focus();
      dc.SubmitChanges();
    }
  }
}
