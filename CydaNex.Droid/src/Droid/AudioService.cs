/*
 * Plays an audio file through an Android AudioTrack and mirrors its progress onto Xamarin.Forms
 * controls. PlayAudioFile stops any current track, PlaybackAsync reads the whole file into a byte
 * buffer, and PlayAudioTrackAsync loads that buffer into a static, looping track and starts it. A
 * periodic notification from the track then updates a progress bar and the elapsed and remaining
 * labels on the main thread. The controls come from SetProgressBar, which is expected to be called
 * before playback because the play/stop button is used without a null check. Stop releases the
 * track and sets the field to null, which PlaybackStatus and the notification handler check.
 */
using Android.Media;
using CydaNex.Droid;
using CydaNex.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace CydaNex.Droid
{
    public class AudioService : IAudio
    {


        /// <summary>
        /// Texts put on the play/stop button: playStr while idle after Stop, stopStr once a track
        /// starts.
        /// </summary>
        const string playStr = "\uF184";
        const string stopStr = "\uF185";

        /// <summary>
        /// Current track; null when nothing is loaded or after Stop released it.
        /// </summary>
        AudioTrack audioTrack;
        string filePath = string.Empty;
        /// <summary>
        /// Raw bytes of the whole file, replaced on each PlaybackAsync call.
        /// </summary>
        byte[] buffer;
        ProgressBar Progress { get; set; }
        Label Elapsed { get; set; }
        Label Remaining { get; set; }
        Button PlayStop { get; set; }

        public AudioService() { }

        public async Task PlayAudioFile(string fileName)
        {
            filePath = fileName;
            // Stopping first releases any previous track so that two tracks never play at once
            // from this service.
            Stop();
            await PlaybackAsync();
        }

        public async Task PlaybackAsync()
        {
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(fs);

            FileInfo fileInfo = new FileInfo(filePath);
            long fileLength = fileInfo.Length;
            // Reads the whole file in one call; the cast to int limits the length that can be
            // requested.
            buffer = reader.ReadBytes((int)fileLength);

            fs.Close();
            fs.Dispose();
            reader.Close();

            await PlayAudioTrackAsync();
        }

        protected async Task PlayAudioTrackAsync()
        {
            // Static mode needs the whole clip written before Play, so the buffer size is the full
            // byte length of the file.
            audioTrack = new AudioTrack(
                // Stream type
                Android.Media.Stream.Music,
                // Frequency
                11029,
                 // Mono or stereo
                ChannelOut.Mono,
                // Audio encoding
                Android.Media.Encoding.Pcm16bit,
                // Length of the audio clip.
                buffer.Length,
                // Mode. Stream or static.
                AudioTrackMode.Static);

            // The first 44 bytes of the buffer are skipped and only the rest is written as sample
            // data.
            await audioTrack.WriteAsync(buffer, 44, buffer.Length - 44);

            // Asks for a notification every 1000 frames, which drives the progress handler below.
            audioTrack.SetPositionNotificationPeriod(1000);
            // A loop count of -1 makes the track repeat from frame 0 to its end until Stop is
            // called.
            audioTrack.SetLoopPoints(0, audioTrack.BufferSizeInFrames, -1);
            audioTrack.Play();

            Device.BeginInvokeOnMainThread(() =>
            {
                PlayStop.Text = stopStr;
            });

            audioTrack.PeriodicNotification += (object o, AudioTrack.PeriodicNotificationEventArgs e) =>
            {
                double playhead;

                TimeSpan el = new TimeSpan(0);
                TimeSpan rem = new TimeSpan(0);
                if (audioTrack != null)
                {
                    // The head position keeps rising across loops, so the modulo gives the
                    // position within the clip; with 1000 frames and a head of 2500, playhead is
                    // 500 and the bar shows 0.5.
                    playhead = audioTrack.PlaybackHeadPosition % audioTrack.BufferSizeInFrames;
                    if (Progress != null && Elapsed != null && Remaining != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (audioTrack != null)
                            {
                                Progress.Progress = (playhead / audioTrack.BufferSizeInFrames);
                                // Frames divided by the rate in frames per second give seconds; at
                                // a rate of 11029, a playhead of 22058 gives 2 s, shown as
                                // "00:02".
                                el = TimeSpan.FromSeconds(playhead / audioTrack.PlaybackRate);
                                rem = TimeSpan.FromSeconds((audioTrack.BufferSizeInFrames - playhead) / audioTrack.PlaybackRate);
                            }
                            Elapsed.Text = el.ToString(@"mm\:ss");
                            // The minus sign is left off only when nothing remains, so zero shows
                            // as "00:00" rather than "-00:00".
                            if (rem == TimeSpan.Zero)
                                Remaining.Text = rem.ToString(@"mm\:ss");
                            else
                                Remaining.Text = "-" + rem.ToString(@"mm\:ss");
                        });
                    }
                }
            };
        }

        public void Stop()
        {
            if (audioTrack != null)
            {
                audioTrack.Stop();
                audioTrack.Release();
                audioTrack = null;

                Device.BeginInvokeOnMainThread(() =>
                {
                    PlayStop.Text = playStr;
                });

            }
        }

        /// <summary>
        /// Returns true only while the track reports Playing; no track, paused, stopped and any
        /// other state give false.
        /// </summary>
        public bool PlaybackStatus()
        {
            if (audioTrack == null)
                return false;

            PlayState pState = audioTrack.PlayState;

            switch (pState)
            {
                case PlayState.Paused:
                    return false;
                case PlayState.Playing:
                    return true;
                case PlayState.Stopped:
                    return false;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// The progress handler updates only when the bar and both labels are non-null.
        /// </summary>
        public void SetProgressBar(ProgressBar bar, Label el, Label rem, Button ps)
        {
            Progress = bar;
            Elapsed = el;
            Remaining = rem;
            PlayStop = ps;
        }

    }
}
