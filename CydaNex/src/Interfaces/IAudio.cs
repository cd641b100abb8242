/*
 * Contract for playing and stopping an audio file, querying playback status and binding progress
 * controls.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CydaNex.Interfaces
{
    public interface IAudio
    {
        Task PlayAudioFile(string fileName);
        void Stop();
        bool PlaybackStatus();
        void SetProgressBar(ProgressBar bar, Label el, Label remaining, Button ps);
    }
}
