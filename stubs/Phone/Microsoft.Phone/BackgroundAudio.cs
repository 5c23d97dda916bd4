// Stand-in for Microsoft.Phone.BackgroundAudio of the Windows Phone 7.1 SDK (no sound): the player's
// state (track, position, volume, play state raising PlayStateChanged), the track and the agent base.
using System;

namespace Microsoft.Phone.BackgroundAudio
{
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

    [Flags]
    public enum EnabledPlayerControls : long
    {
        Pause = 16
    }

    public sealed class AudioTrack
    {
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
        private PlayState state;

        private BackgroundAudioPlayer()
        {
        }

        public static BackgroundAudioPlayer Instance
        {
            get { return instance; }
        }

        public event EventHandler PlayStateChanged;

        public AudioTrack Track { get; set; }
        public TimeSpan Position { get; set; }
        public double Volume { get; set; }

        public PlayState PlayerState
        {
            get { return state; }
        }

        public void Play()
        {
            if (Track != null)
                SetState(PlayState.Playing);
        }

        public void Pause()
        {
            if (state == PlayState.Playing)
                SetState(PlayState.Paused);
        }

        public void Stop()
        {
            if (state == PlayState.Playing || state == PlayState.Paused)
                SetState(PlayState.Stopped);
        }

        // Requests for the audio agent (routed to it in a later step).
        public void SkipNext()
        {
        }

        public void SkipPrevious()
        {
        }

        public void FastForward()
        {
        }

        public void Rewind()
        {
        }

        public void Close()
        {
            Track = null;
            Position = TimeSpan.Zero;
            state = PlayState.Unknown;
        }

        internal void SetState(PlayState playState)
        {
            state = playState;
            if (PlayStateChanged != null)
                PlayStateChanged(this, EventArgs.Empty);
        }
    }

    public class AudioPlayerAgent
    {
        protected virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
        }

        protected virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
        }

        protected virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
        }

        protected virtual void OnCancel()
        {
        }

        protected void NotifyComplete()
        {
        }
    }
}
