// Stand-in for the phone itself: it starts the app as the phone does (WMAppManifest.xml, App,
// Launching, the start page), raises the lifecycle events, shows message boxes and tasks on the
// console (answering message boxes as a test asks), and offers waiting for the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneStandIn
{
    public static class PhoneHost
    {
        const string AppAssembly = "WP7Audiobook";

        static readonly object sync = new object();
        static readonly List<string> messages = new List<string>();
        static readonly List<string> tasks = new List<string>();
        static readonly Queue<MessageBoxResult> answers = new Queue<MessageBoxResult>();
        static PhoneApplicationFrame frame;
        static bool deactivated, closed;
        static volatile bool trial = true;

        public static PhoneApplicationPage CurrentPage
        {
            get { return frame == null ? null : frame.Content as PhoneApplicationPage; }
        }

        /// <summary>Every message box shown so far in this run, as "caption: text" (or just the text).</summary>
        public static IList<string> Messages
        {
            get { lock (sync) return messages.ToArray(); }
        }

        /// <summary>Every task (mail, Marketplace...) the app handed to the phone in this run.</summary>
        public static IList<string> Tasks
        {
            get { lock (sync) return tasks.ToArray(); }
        }

        internal static bool Trial { get { return trial; } }

        internal static XDocument Manifest { get; private set; }

        /// <summary>Starts the app: storage root (a folder of its own, if given), App, Launching, then the start page.</summary>
        public static void Start(string storageFolder = null)
        {
            if (storageFolder != null)
                Storage.Root = storageFolder;
            lock (sync)
            {
                messages.Clear();
                tasks.Clear();
                answers.Clear();
            }
            frame = null;
            deactivated = closed = false;
            ShellTile.Reset();

            var assembly = Assembly.Load(new AssemblyName(AppAssembly));
            using (var stream = assembly.GetManifestResourceStream("WMAppManifest.xml"))
            {
                if (stream == null)
                    throw new InvalidOperationException(AppAssembly + " has no WMAppManifest.xml");
                Manifest = XDocument.Load(stream);
            }
            var start = Manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask");
            var startUri = new Uri("/" + ((string)start.Attribute("NavigationPage")).TrimStart('/'), UriKind.Relative);
            var appType = assembly.GetTypes().First(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);

            Console.WriteLine("[Phone] starting " + AppAssembly + " (storage " + Storage.Root + ")");
            Dispatcher.UIThread.Invoke(() =>
            {
                try
                {
                    Activator.CreateInstance(appType);
                }
                catch (TargetInvocationException ex)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                if (frame == null)
                    throw new InvalidOperationException("The app created no PhoneApplicationFrame.");
                if (PhoneApplicationService.Current != null)
                    PhoneApplicationService.Current.RaiseLaunching();
                frame.Navigation.Navigate(startUri);
            });
            WaitUntil(() => CurrentPage != null);
            Flush();
        }

        /// <summary>The user leaves the app (Start button): the page is navigated from, then Deactivated.</summary>
        public static void Deactivate()
        {
            OnUIThread(() =>
            {
                if (closed || deactivated)
                    return;
                deactivated = true;
                frame.Navigation.LeaveApp(NavigationMode.New);
                Service(s => s.RaiseDeactivated());
                Console.WriteLine("[Phone] deactivated");
            });
        }

        /// <summary>The user comes back to the app: Activated, then the page is navigated to again.</summary>
        public static void Activate()
        {
            OnUIThread(() =>
            {
                if (closed || !deactivated)
                    return;
                deactivated = false;
                Service(s => s.RaiseActivated());
                Console.WriteLine("[Phone] activated");
                frame.Navigation.ReturnToApp();
            });
        }

        /// <summary>The app closes (as after the back key on its first page): the page is navigated from, then Closing.</summary>
        public static void Close()
        {
            OnUIThread(CloseApp);
        }

        internal static void CloseApp()
        {
            if (closed)
                return;
            closed = true;
            if (deactivated)
                return;
            if (frame != null)
                frame.Navigation.LeaveApp(NavigationMode.Back);
            Service(s => s.RaiseClosing());
            if (CurrentPage != null)
                CurrentPage.RaiseUnloaded();
            Console.WriteLine("[Phone] closed");
        }

        public static bool IsClosed { get { return closed; } }

        /// <summary>The answer the next message box gets (OK for the first button, Cancel for the second).</summary>
        public static void AnswerNext(MessageBoxResult answer)
        {
            lock (sync)
                answers.Enqueue(answer);
        }

        /// <summary>For tests only: whether the Marketplace licence is a trial (true unless set).</summary>
        public static void SetTrial(bool isTrial)
        {
            trial = isTrial;
        }

        public static void Flush()
        {
            Dispatcher.UIThread.Flush();
        }

        /// <summary>Waits until the condition, checked on the UI thread, holds; false on timeout.</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                Flush();
                if (Dispatcher.UIThread.Invoke(condition))
                    return true;
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
        }

        internal static void OnUIThread(Action action)
        {
            Dispatcher.UIThread.Invoke(action);
            Flush();
        }

        internal static void FrameCreated(PhoneApplicationFrame created)
        {
            if (frame == null)
                frame = created;
        }

        internal static void ShowPage(Uri uri)
        {
            Console.WriteLine("[Page] " + uri.OriginalString);
        }

        /// <summary>Shows a message box: printed, logged, answered; the index of the button pressed, or null for the back key.</summary>
        internal static int? ShowMessage(string caption, string text, string[] buttons)
        {
            string entry = string.IsNullOrEmpty(caption) ? text : caption + ": " + text;
            int? answer = 0;
            lock (sync)
            {
                messages.Add(entry);
                if (answers.Count > 0)
                {
                    var given = answers.Dequeue();
                    answer = given == MessageBoxResult.OK ? 0 : 1;
                    if (answer >= buttons.Length)
                        answer = null;
                }
            }
            Console.WriteLine("[MessageBox] " + entry + " [" + (answer == null ? "back" : buttons[answer.Value]) + "]");
            return answer;
        }

        internal static void ShowTask(string task)
        {
            lock (sync)
                tasks.Add(task);
            Console.WriteLine("[Task] " + task);
        }

        static void Service(Action<PhoneApplicationService> raise)
        {
            if (PhoneApplicationService.Current != null)
                raise(PhoneApplicationService.Current);
        }
    }
}
