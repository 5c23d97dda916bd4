// Stand-in for Microsoft.Phone.BackgroundAudio of the Windows Phone 7.1 SDK: a player with no sound.
// Calls from the app (Play, Pause, Stop, SkipNext, SkipPrevious, FastForward, Rewind, setting
// Position) are user actions handed to the audio agent that WMAppManifest.xml names (OnUserAction);
// the agent's own calls on the player change its state. Agent calls run one after another on a
// background thread of their own, each ended by NotifyComplete. Every state change reaches the
// agent's OnPlayStateChanged and, on the UI thread, PlayStateChanged. A new track gets TrackReady with
// its Duration read from the file in isolated storage (TagLibSharp); Position follows the clock
// while playing and the end of the track gives TrackEnded. FastForward and Rewind reach the agent;
// the player itself has nothing to scan.
using System;
using System.Collections.Concurrent;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using PhoneStandIn;

namespace Microsoft.Phone.BackgroundAudio
{
    /// <summary>
    /// Only six of the phone's play states exist here, with the phone's numbers; buffering,
    /// rewinding, fast-forwarding, shutdown and error are never reported.
    /// </summary>
    public enum PlayState
    {
        Unknown = 0,
        Stopped = 1,
        Paused = 2,
        Playing = 3,
        TrackReady = 6,
        TrackEnded = 7
    }

    public enum UserAction
    {
        Stop = 1,
        Pause = 2,
        Play = 3,
        SkipNext = 4,
        SkipPrevious = 5,
        FastForward = 6,
        Rewind = 7,
        Seek = 8
    }

    /// <summary>
    /// Pause is the one flag defined; the phone's enum also has flags for skipping, rewinding and
    /// fast-forwarding, and combinations of them.
    /// </summary>
    [Flags]
    public enum EnabledPlayerControls : long
    {
        Pause = 16
    }

    public sealed class AudioTrack
    {
        /// <summary>
        /// Artist, album, album art and the enabled controls are dropped, so this AudioTrack has no
        /// properties for them, unlike the phone's.
        /// </summary>
        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            Source = source;
            Title = title;
            Tag = tag;
        }

        public Uri Source { get; private set; }
        public string Title { get; private set; }
        public string Tag { get; private set; }
        public TimeSpan Duration { get; internal set; }
    }

    public sealed class BackgroundAudioPlayer
    {
        private static readonly BackgroundAudioPlayer instance = new BackgroundAudioPlayer();
        private readonly object sync = new object();
        private readonly BlockingCollection<Action<AudioPlayerAgent>> agentCalls = new BlockingCollection<Action<AudioPlayerAgent>>();
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();
        private Thread agentThread;
        private PlayState state;
        private AudioTrack track;
        private TimeSpan position;
        private DateTime since;
        private Timer endTimer;
        private int generation;

        private BackgroundAudioPlayer()
        {
        }

        public static BackgroundAudioPlayer Instance
        {
            get { return instance; }
        }

        public event EventHandler PlayStateChanged;

        public AudioTrack Track
        {
            get { lock (sync) return track; }
            set
            {
                lock (sync)
                {
                    track = value;
                    position = TimeSpan.Zero;
                    since = DateTime.UtcNow;
                    Schedule();
                    if (value == null)
                        return;
                    try
                    {
                        // Only a file in isolated storage can be read, so a track whose Source is
                        // an http address goes to OnError, where the phone would stream it.
                        using (TagLib.File file = TagLib.File.Create(IsolatedStorageFile.Map(Uri.UnescapeDataString(value.Source.OriginalString))))
                            value.Duration = file.Properties.Duration;
                    }
                    catch (Exception ex)
                    {
                        // an unreadable file: the agent hears of it (OnError) and no TrackReady follows
                        ToAgent(agent => agent.OnError(this, value, ex, true));
                        return;
                    }
                    SetState(PlayState.TrackReady);
                }
            }
        }

        public TimeSpan Position
        {
            get
            {
                lock (sync)
                {
                    if (state != PlayState.Playing || track == null)
                        return position;
                    TimeSpan now = position + (DateTime.UtcNow - since);
                    return now < track.Duration ? now : track.Duration;
                }
            }
            set
            {
                if (FromUser(UserAction.Seek, value))
                    return;
                lock (sync)
                {
                    position = value;
                    since = DateTime.UtcNow;
                    Schedule();
                }
            }
        }

        public double Volume { get; set; }

        public PlayState PlayerState
        {
            get { lock (sync) return state; }
        }

        public void Play()
        {
            if (!FromUser(UserAction.Play, null))
                lock (sync)
                    if (track != null && state != PlayState.Playing)
                        SetState(PlayState.Playing);
        }

        public void Pause()
        {
            if (!FromUser(UserAction.Pause, null))
                lock (sync)
                    if (state == PlayState.Playing)
                        SetState(PlayState.Paused);
        }

        public void Stop()
        {
            if (!FromUser(UserAction.Stop, null))
                lock (sync)
                    if (state == PlayState.Playing || state == PlayState.Paused)
                        SetState(PlayState.Stopped);
        }

        public void SkipNext()
        {
            FromUser(UserAction.SkipNext, null);
        }

        public void SkipPrevious()
        {
            FromUser(UserAction.SkipPrevious, null);
        }

        public void FastForward()
        {
            FromUser(UserAction.FastForward, null);
        }

        public void Rewind()
        {
            FromUser(UserAction.Rewind, null);
        }

        public void Close()
        {
            lock (sync)
            {
                track = null;
                position = TimeSpan.Zero;
                state = PlayState.Unknown;
                Schedule();
            }
        }

        /// <summary>A call from the app rather than the agent: handed to the agent as a user action (true).</summary>
        private bool FromUser(UserAction action, object param)
        {
            if (Thread.CurrentThread == agentThread)
                return false;
            AudioTrack current = Track;
            ToAgent(agent => agent.OnUserAction(this, current, action, param));
            return true;
        }

        private void SetState(PlayState playState)
        {
            lock (sync)
            {
                position = Position;
                since = DateTime.UtcNow;
                state = playState;
                Schedule();
                AudioTrack current = track;
                ToAgent(agent => agent.OnPlayStateChanged(this, current, playState));
                Dispatcher.UIThread.BeginInvoke(() =>
                {
                    if (PlayStateChanged != null)
                        PlayStateChanged(this, EventArgs.Empty);
                });
            }
        }

        /// <summary>While playing, the end of the track is due when the rest of its duration has passed.</summary>
        private void Schedule()
        {
            int due = ++generation;
            if (endTimer != null)
                endTimer.Dispose();
            endTimer = null;
            if (state != PlayState.Playing || track == null || track.Duration == TimeSpan.Zero)
                return;
            TimeSpan left = track.Duration - position;
            endTimer = new Timer(_ =>
            {
                lock (sync)
                {
                    if (due != generation)
                        return;
                    position = track.Duration;
                    since = DateTime.UtcNow;
                    SetState(PlayState.TrackEnded);
                }
            }, null, left > TimeSpan.Zero ? left : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void ToAgent(Action<AudioPlayerAgent> call)
        {
            lock (sync)
            {
                if (agentThread == null)
                {
                    agentThread = new Thread(RunAgent) { IsBackground = true, Name = "Audio agent" };
                    agentThread.Start();
                }
            }
            agentCalls.Add(call);
        }

        private void RunAgent()
        {
            foreach (Action<AudioPlayerAgent> call in agentCalls.GetConsumingEnumerable())
            {
                completed.Reset();
                try
                {
                    var task = PhoneHost.Manifest.Descendants().First(e => e.Name.LocalName == "BackgroundServiceAgent" && (string)e.Attribute("Specifier") == "AudioPlayerAgent");
                    Type type = Assembly.Load(new AssemblyName((string)task.Attribute("Source"))).GetType((string)task.Attribute("Type"), true);
                    call((AudioPlayerAgent)Activator.CreateInstance(type));
                    completed.Wait();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Agent] " + ex);
                }
            }
        }

        internal void Completed()
        {
            completed.Set();
        }
    }

    public class AudioPlayerAgent
    {
        protected internal virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
        }

        protected internal virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
        }

        protected internal virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
        }

        /// <summary>
        /// Never called by this stub; the phone calls it when it is about to end the agent.
        /// </summary>
        protected virtual void OnCancel()
        {
        }

        protected void NotifyComplete()
        {
            BackgroundAudioPlayer.Instance.Completed();
        }
    }
}
