/*
 * Exercises the WelbeNex.WP7 controls, converters, theme reader and settings helpers inside the
 * running phone host. Controls are created and read on the UI thread through UI and Text, and
 * PhoneHost.Flush lets queued UI work finish before a value is checked. Some tests open the app's
 * own pages and use isolated storage or the app's storage folder, which is why this class joins
 * the shared app collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PhoneStandIn;
using SkydriveSDK;
using WelbeNex;
using WelbeNex.WP7;
using WelbeNex.WP7.Controls;
using WelbeNex.WP7.Downloads;
using Xunit;

namespace WP7Audiobook.Tests
{
    /// <summary>WelbeNex.WP7's controls and helpers as their callers use them on the phone.</summary>
    [Collection("app")]
    public class WelbeNexTests
    {
        readonly AppFixture app;

        public WelbeNexTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// This runs work on the UI thread and hands back its result, for elements that may only be
        /// touched there.
        /// </summary>
        static T UI<T>(Func<T> work)
        {
            return Dispatcher.UIThread.Invoke(work);
        }

        /// <summary>
        /// The named TextBlock is looked up and read on the UI thread.
        /// </summary>
        static string Text(FrameworkElement control, string name)
        {
            return UI(() => ((TextBlock)control.FindName(name)).Text);
        }

        [Fact]
        public void EtaProgressBarShowsRemainingTimeWhileTracking()
        {
            var eta = UI(() => new ETAProgressBar());
            // outside starts before tracking and tracked starts after it, so the true tracking
            // time lies between the two stopwatches.
            var outside = Stopwatch.StartNew();
            Dispatcher.UIThread.Invoke(() => { eta.Maximum = 100; eta.StartTracking(); });
            PhoneHost.Flush();
            var tracked = Stopwatch.StartNew();
            // At least 100 ms of tracking passes before the first unit of work is reported.
            Assert.True(PhoneHost.WaitUntil(() => tracked.ElapsedMilliseconds >= 100));
            Dispatcher.UIThread.Invoke(() => { eta.Value = 1; });
            PhoneHost.Flush();

            // 1 of 100 done after t: 99 t remain
            var shown = TimeSpan.Parse(Text(eta, "tbETA"));
            // Taking at least 0.1 s per unit, 99 units left give about 9.9 s, shown in whole
            // seconds, so the lower bound is 9; the upper bound uses the longest time tracking
            // could have run.
            Assert.InRange(shown.TotalSeconds, 9, 99 * outside.Elapsed.TotalSeconds);

            // a mode switch empties the bar; the same value set again fills it again
            Dispatcher.UIThread.Invoke(() => { eta.IsIndeterminate = true; eta.IsIndeterminate = false; });
            PhoneHost.Flush();
            Dispatcher.UIThread.Invoke(() => { eta.Value = 1; });
            PhoneHost.Flush();
            // The inner bar pb shows the value again after the mode switch.
            Assert.Equal(1, UI(() => ((ProgressBar)eta.FindName("pb")).Value));

            // reset to zero for the next job: the bar empties, with no estimate yet
            Dispatcher.UIThread.Invoke(() => { eta.Value = 0; });
            PhoneHost.Flush();
            Assert.Equal(0, UI(() => ((ProgressBar)eta.FindName("pb")).Value));
            // Back at zero the estimate reads "00:00:00".
            Assert.Equal("00:00:00", Text(eta, "tbETA"));

            // work is counted from Minimum, and an estimate past the 24 days an int of ms holds is kept
            var big = UI(() => new ETAProgressBar());
            outside.Restart();
            // The span from Minimum 50 to Maximum 1e9 + 50 is 1e9 units, so a value of 51 means
            // one unit done.
            Dispatcher.UIThread.Invoke(() => { big.Minimum = 50; big.Maximum = 1e9 + 50; big.StartTracking(); });
            PhoneHost.Flush();
            tracked.Restart();
            Assert.True(PhoneHost.WaitUntil(() => tracked.ElapsedMilliseconds >= 100));
            Dispatcher.UIThread.Invoke(() => { big.Value = 51; });
            PhoneHost.Flush();
            // Hours can go past 23, so the text is folded by hand rather than parsed as a
            // TimeSpan: "27777:46:40" gives 27777×3600 + 46×60 + 40 = 100,000,000 s.
            double seconds = Text(big, "tbETA").Split(':').Aggregate(0.0, (total, part) => total * 60 + int.Parse(part));
            // About 1e9 units left at 0.1 s or more each is about 1e8 s; 0.09e9 leaves room for
            // rounding.
            Assert.InRange(seconds, 0.09e9, 1e9 * outside.Elapsed.TotalSeconds);
        }

        [Fact]
        public void MediaControlsRaiseTheirEventsForTapsAndHolds()
        {
            var controls = UI(() => new MediaControls());
            var events = new List<string>();
            // Each event is recorded as its Type followed by its EventType, for example "Play
            // Tap".
            Dispatcher.UIThread.Invoke(() => { controls.MediaControlEvent += (s, e) => events.Add(e.Type + " " + e.EventType); });
            Func<string, UIElement> button = name => UI(() => (UIElement)controls.FindName(name));

            foreach (var name in new[] { "btnPrev", "btnRw", "btnPlay", "btnFF", "btnNext" })
                User.Tap(button(name));
            Assert.Equal(new[] { "Prev Tap", "Rewind Tap", "Play Tap", "FastForward Tap", "Next Tap" }, events);

            // the shuttle buttons are press-and-hold buttons: started at 0.5 s, repeating every 0.5 s
            // while held (how often depends on timing), completed after 1 s
            events.Clear();
            User.Hold(button("btnRw"));
            Assert.Equal("Rewind HoldStarted", events.First());
            // Every event between the first and the last must be a continue; this needs at least
            // two events in all.
            Assert.All(events.Skip(1).Take(events.Count - 2), e => Assert.Equal("Rewind HoldContinue", e));
            Assert.Equal("Rewind HoldCompleted", events.Last());
        }

        [Fact]
        public void DownloadQueueFollowsTheSharedQueueWhileShown()
        {
            AppFixture.Library();
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "HelpAndOptions"));
            PhoneHost.Flush();
            var queue = UI(() => new DownloadQueue());
            // Adding the queue to the page's ContentPanel makes it load and unload with the page.
            Dispatcher.UIThread.Invoke(() => AppFixture.Named<Panel>("ContentPanel").Children.Add(queue));
            Func<Visibility> noDownloads = () => UI(() => ((TextBlock)queue.FindName("tbNoDownloads")).Visibility);
            // An empty shared queue shows the "no downloads" text.
            Assert.Equal(Visibility.Visible, noDownloads());

            // while another page is shown the queue left behind no longer follows the shared list
            User.Tap(AppFixture.Named<UIElement>("btnAbout"));
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "About"));
            var item = new DownloadQueueItem("http://books.test/queued/part1.mp3") { Error = true };
            // The item is added to the shared list on the UI thread while About is shown.
            Dispatcher.UIThread.Invoke(() => DownloadSettings.Instance.QueueItems.Add(item));
            Assert.Equal(Visibility.Visible, noDownloads());

            // back on its page it shows the list as it is and follows it again
            User.BackKey();
            Assert.True(PhoneHost.WaitUntil(() => AppFixture.PageName == "HelpAndOptions"));
            // Flush lets the queue reload on its page before its text is read.
            PhoneHost.Flush();
            Assert.Equal(Visibility.Collapsed, noDownloads());
            Dispatcher.UIThread.Invoke(() => DownloadSettings.Instance.QueueItems.Remove(item));
            Assert.Equal(Visibility.Visible, noDownloads());
            // This returns to the library for the tests that follow.
            User.BackKey();
        }

        [Fact]
        public void FontSizeChooserStepsWithin10To32AndUpdatesItsSample()
        {
            var chooser = UI(() => new FontSizeChooser());
            var minus = UI(() => (UIElement)chooser.FindName("btnMinus"));
            var plus = UI(() => (UIElement)chooser.FindName("btnPlus"));

            for (int i = 0; i < 3; i++)
                User.Tap(minus);
            // Three minus taps leave the size at the lower bound, 10.
            Assert.Equal("10", Text(chooser, "tbFontSize"));
            for (int i = 0; i < 23; i++)
                User.Tap(plus);
            // The value, its label and the sample's font size all reach the upper bound, 32.
            Assert.Equal(32, UI(() => chooser.TextFontSize));
            Assert.Equal("32", Text(chooser, "tbFontSize"));
            Assert.Equal(32, UI(() => ((TextBlock)chooser.FindName("tbSample")).FontSize));
        }

        [Fact]
        public void HelpAndOptionsShowsResourceFiguresAndDoubleBackGoesBack()
        {
            AppFixture.Library();
            User.Click(PhoneHost.CurrentPage.ApplicationBar.Buttons[1]);
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "HelpAndOptions"));
            var info = AppFixture.Named<ResourceInformation>("riTest");

            // The used-storage figure must equal the byte total of every file under app.Root,
            // formatted with "{0:N}".
            long onDisk = Directory.GetFiles(app.Root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            Assert.Equal(string.Format("{0:N}", onDisk), Text(info, "tbUsedStorage"));
            // The figures are shown with group separators, so they are parsed with the current
            // culture's number style.
            Func<string, double> figure = name => double.Parse(Text(info, name), NumberStyles.Number, CultureInfo.CurrentCulture);
            Assert.True(figure("tbAvailStorage") > 0);
            // The app's memory figure lies between 1 and the total.
            Assert.InRange(figure("miApp"), 1, figure("miTotal"));
            // The network text is filled in later; once present it must be a NetworkInterfaceType
            // name.
            Assert.True(PhoneHost.WaitUntil(() => ((TextBlock)info.FindName("tbNetwork")).Text.Length > 0));
            Assert.True(Enum.IsDefined(typeof(Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType), Text(info, "tbNetwork")));

            // DoubleBack, called from a control on the Help and Options page, leads back to
            // MainPage.
            Dispatcher.UIThread.Invoke(() => { DoubleBackHelper.DoubleBack(info); });
            Assert.True(PhoneHost.WaitUntil(() => PhoneHost.CurrentPage.GetType().Name == "MainPage"));
        }

        [Fact]
        public void PhoneThemeReadsTheThemeResourcesAndFallsBackWithoutThem()
        {
            var theme = UI(() =>
            {
                // a light theme whose subtle brush and border thickness are missing
                var resources = Application.Current.Resources;
                // The resources are copied so that the finally block can restore them even if
                // PhoneTheme.Current throws, and later tests see the original theme.
                var saved = resources.ToList();
                resources["PhoneBackgroundBrush"] = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                resources["PhoneDarkThemeOpacity"] = 0.0;
                resources.Remove("PhoneSubtleBrush");
                resources.Remove("PhoneBorderThickness");
                try
                {
                    return PhoneTheme.Current;
                }
                finally
                {
                    resources.Clear();
                    foreach (var pair in saved)
                        resources.Add(pair.Key, pair.Value);
                }
            });
            // A white background with dark-theme opacity 0 is read as a light theme.
            Assert.Equal(Color.FromArgb(255, 255, 255, 255), theme.PhoneBackgroundColor);
            // The inactive color is white at alpha 0x33, and the image overlay is a grey of 51.
            Assert.Equal(Color.FromArgb(0x33, 255, 255, 255), theme.PhoneInactiveColor);
            Assert.False(theme.DarkTheme);
            Assert.Equal(Color.FromArgb(51, 51, 51, 51), theme.ImageOverlay);
            // The missing subtle brush falls back to transparent black, and the missing border
            // thickness falls back to 3.
            Assert.Equal(Color.FromArgb(0, 0, 0, 0), theme.PhoneSubtleColor);
            Assert.Equal(new Thickness(3), theme.PhoneBorderThickness);
        }

        [Fact]
        public void ConvertersGiveBrushVisibilityAndImages()
        {
            // A Color becomes a SolidColorBrush of the same color; any other input gives null.
            var brush = new ColorToBrushConverter().Convert(Color.FromArgb(255, 1, 2, 3), typeof(Brush), null, null);
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), Assert.IsType<SolidColorBrush>(brush).Color);
            Assert.Null(new ColorToBrushConverter().Convert("red", typeof(Brush), null, null));

            var visibility = new ProgressVisibilityConverter();
            // A long progress value that is not zero shows the element, and zero collapses it.
            Assert.Equal(Visibility.Visible, visibility.Convert(1L, typeof(Visibility), null, null));
            Assert.Equal(Visibility.Collapsed, visibility.Convert(0L, typeof(Visibility), null, null));

            var type = new SkydriveTypeConverter();
            // A LiveObjectType gives a value, while a plain string gives null.
            Assert.NotNull(type.Convert(LiveObjectType.Folder, null, null, null));
            Assert.Null(type.Convert("folder", null, null, null));

            var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
            // A one-byte cover file in isolated storage is enough for the converter to return an
            // image for its path.
            using (var cover = store.CreateFile("welbenex-cover.jpg"))
                cover.WriteByte(1);
            Assert.NotNull(UI(() => new CoverImageConverter().Convert("/welbenex-cover.jpg", null, null, null)));
            // For a file that is not in storage, GetBitmapImage returns null.
            Assert.Null(UI(() => WelbeNex.WP7.Helpers.GetBitmapImage("welbenex-none.jpg")));
        }

        [DataContract]
        public class SavedSettings : SettingsBase<SavedSettings>
        {
            /// <summary>
            /// Each settings type names its own file in its static constructor, before Default or
            /// Save first runs, so the saved, missing and corrupt cases use separate files.
            /// </summary>
            static SavedSettings() { FileName = "welbenex-saved.xml"; }
            [DataMember] public string Name { get; set; }
        }

        [DataContract]
        public class MissingSettings : SettingsBase<MissingSettings>
        {
            static MissingSettings() { FileName = "welbenex-missing.xml"; }
            [DataMember] public string Name { get; set; }
        }

        [DataContract]
        public class CorruptSettings : SettingsBase<CorruptSettings>
        {
            static CorruptSettings() { FileName = "welbenex-corrupt.xml"; }
            [DataMember] public string Name { get; set; }
        }

        [DataContract]
        public class Item
        {
            [DataMember] public string Title { get; set; }
        }

        [Fact]
        public void SettingsAndDataContractWorkerSaveAndLoad()
        {
            // Save writes the file, and Default reads "kept" back from it.
            new SavedSettings { Name = "kept" }.Save();
            Assert.Equal("kept", SavedSettings.Default.Name);
            // With no file, Default gives an instance whose Name is null.
            Assert.Null(MissingSettings.Default.Name);

            // a corrupt settings file gives the defaults, and saving over it works
            var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
            // The truncated XML makes loading fail, and Default falls back to a default instance.
            using (var corrupt = new StreamWriter(store.CreateFile("welbenex-corrupt.xml")))
                corrupt.Write("<CorruptSettings");
            Assert.Null(CorruptSettings.Default.Name);
            // Saving then replaces the corrupt file with readable content.
            new CorruptSettings { Name = "mended" }.Save();
            using (var saved = new StreamReader(store.OpenFile("welbenex-corrupt.xml", FileMode.Open)))
                Assert.Contains("mended", saved.ReadToEnd());

            string path = Path.Combine(Directory.CreateTempSubdirectory("welbenex-").FullName, "item.xml");
            var worker = new DataContractWorker<Item>();
            // Loading a path with no file gives null, and a second worker loads what the first one
            // saved.
            Assert.Null(worker.Load(path));
            worker.Save(path, new Item { Title = "Emma" });
            Assert.Equal("Emma", new DataContractWorker<Item>().Load(path).Title);
        }
    }
}
