/*
 * Platform audio contract: asynchronous file playback, stopping, a playback status flag, and
 * binding progress and control views.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CydaNex
{
    // Audio Interface
    public interface IAudio {
        Task PlayAudioFile(string fileName);
        void Stop();
        bool PlaybackStatus();
        void SetProgressBar(ProgressBar bar, Label elapsed, Label remaining, Button playStop);
    }
}
