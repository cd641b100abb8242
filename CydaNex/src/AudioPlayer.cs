/*
 * Forwards playback, stop, status queries and progress-bar wiring to the platform IAudio
 * implementation, which is looked up through DependencyService on every call, so this class keeps
 * no state of its own.
 */
using System.Threading.Tasks;

using Xamarin.Forms;
using CydaNex.Interfaces;

namespace CydaNex
{
    public class AudioPlayer
    {
        public static async Task PlayAudioFile(string fileName)
        {
            await DependencyService.Get<IAudio>().PlayAudioFile(fileName);
        }

        public static void StopAudio()
        {
            DependencyService.Get<IAudio>().Stop();
        }

        public static bool CurrentPlaybackStatus()
        {
            return DependencyService.Get<IAudio>().PlaybackStatus();
        }

        public static void ProgressBarSetup (ProgressBar bar, Label elapsed, Label remaining, Button playStop)
        {
            DependencyService.Get<IAudio>().SetProgressBar(bar, elapsed, remaining, playStop);
        }
    }
}
