// Stand-in for Android.Media.AudioTrack. There is no speaker: a track "plays" on a clock, so its
// playback head advances at the sample rate for as long as the written PCM data (and its loops) last,
// and the periodic position notifications fire on a timer thread as the head moves.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5
    }

    [Flags]
    public enum ChannelOut
    {
        Mono = 4,
        Stereo = 12
    }

    public enum Encoding
    {
        Pcm16bit = 2,
        Pcm8bit = 3
    }

    public enum AudioTrackMode
    {
        Static = 0,
        Stream = 1
    }

    public enum PlayState
    {
        Stopped = 1,
        Paused = 2,
        Playing = 3
    }

    public enum TrackStatus
    {
        Success = 0,
        Error = -1,
        ErrorBadValue = -2,
        ErrorInvalidOperation = -3
    }

    public class AudioTrack : Java.Lang.Object
    {
        readonly object sync = new object();
        readonly int frameSize;
        readonly byte[] data;
        readonly Stopwatch clock = new Stopwatch();
        int bytesWritten;
        int loopStart;
        int loopEnd;
        int loopCount;
        int period;
        long lastPeriodIndex;
        Timer timer;
        bool released;

        /// <summary>
        /// Unlike Android, which throws IllegalArgumentException for invalid values, this
        /// constructor checks nothing; streamType and mode are ignored, and each track gets one
        /// buffer of bufferSizeInBytes.
        /// </summary>
        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            PlaybackRate = sampleRateInHz;
            frameSize = (channelConfig == ChannelOut.Stereo ? 2 : 1) * (audioFormat == Encoding.Pcm8bit ? 1 : 2);
            data = new byte[bufferSizeInBytes];
            BufferSizeInFrames = bufferSizeInBytes / frameSize;
        }

        public class PeriodicNotificationEventArgs : EventArgs
        {
            public PeriodicNotificationEventArgs(AudioTrack track)
            {
                Track = track;
            }

            public AudioTrack Track { get; }
        }

        public event EventHandler<PeriodicNotificationEventArgs> PeriodicNotification;

        public int BufferSizeInFrames { get; }

        public int PlaybackRate { get; }

        public PlayState PlayState { get; private set; } = PlayState.Stopped;

        /// <summary>
        /// Frames played since Play. It keeps counting across loops and stops at the end of the
        /// data (the state then stays Playing, as for an Android static track).
        /// </summary>
        public int PlaybackHeadPosition
        {
            get
            {
                lock (sync)
                {
                    long played = (long)(clock.Elapsed.TotalSeconds * PlaybackRate);
                    long frames = bytesWritten / frameSize;
                    if (loopCount < 0 && loopEnd > loopStart)
                    {
                        return (int)Math.Min(played, int.MaxValue);
                    }
                    long end = frames + (long)Math.Max(0, loopCount) * (loopEnd - loopStart);
                    return (int)Math.Min(played, end);
                }
            }
        }

        public Task<int> WriteAsync(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            lock (sync)
            {
                int count = Math.Max(0, Math.Min(sizeInBytes, data.Length - bytesWritten));
                // A streaming Android track blocks while its buffer is full, but this write
                // returns at once and drops what does not fit.
                Array.Copy(audioData, offsetInBytes, data, bytesWritten, count);
                bytesWritten += count;
                return Task.FromResult(count);
            }
        }

        public TrackStatus SetPositionNotificationPeriod(int periodInFrames)
        {
            lock (sync)
            {
                period = Math.Max(0, periodInFrames);
            }
            return TrackStatus.Success;
        }

        public TrackStatus SetLoopPoints(int startInFrames, int endInFrames, int loopCount)
        {
            lock (sync)
            {
                if (PlayState == PlayState.Playing)
                {
                    return TrackStatus.ErrorInvalidOperation;
                }
                // Unlike Android, which gives ErrorInvalidOperation for a streaming track, this
                // check ignores the mode.
                if (startInFrames < 0 || endInFrames > BufferSizeInFrames || (loopCount != 0 && startInFrames >= endInFrames))
                {
                    return TrackStatus.ErrorBadValue;
                }
                loopStart = startInFrames;
                loopEnd = endInFrames;
                this.loopCount = loopCount;
                return TrackStatus.Success;
            }
        }

        public void Play()
        {
            lock (sync)
            {
                if (released)
                {
                    // Android throws IllegalStateException here; this stub throws a plain
                    // Throwable.
                    throw new Java.Lang.Throwable("play() called on uninitialized AudioTrack.");
                }
                PlayState = PlayState.Playing;
                clock.Start();
                if (timer == null && period > 0)
                {
                    // The timer is made only here and kept through Pause, so a period set while
                    // playing takes effect only after Stop and Play; Android applies it at once.
                    int intervalMs = Math.Max(10, (int)(period * 1000L / PlaybackRate));
                    timer = new Timer(_ => Tick(), null, intervalMs, intervalMs);
                }
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (PlayState == PlayState.Playing)
                {
                    PlayState = PlayState.Paused;
                    clock.Stop();
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                PlayState = PlayState.Stopped;
                clock.Reset();
                lastPeriodIndex = 0;
                timer?.Dispose();
                timer = null;
            }
        }

        public void Release()
        {
            Stop();
            lock (sync)
            {
                released = true;
            }
        }

        void Tick()
        {
            long index;
            lock (sync)
            {
                if (PlayState != PlayState.Playing || period == 0)
                {
                    return;
                }
                index = PlaybackHeadPosition / period;
                if (index == lastPeriodIndex)
                {
                    return;
                }
                lastPeriodIndex = index;
            }
            PeriodicNotification?.Invoke(this, new PeriodicNotificationEventArgs(this));
        }
    }
}
