/*
 * Contracts for storing an enabled flag and for scheduling PCM wave bytes with a wait after
 * closing.
 */
namespace NmsLiveTrainer
{
    public interface IBrandAudioPreferences
    {
        bool LoadEnabled();
        void SaveEnabled(bool enabled);
    }

    public interface IBrandAudioScheduler
    {
        void Schedule(byte[] pcmWave, int postCloseWaitMilliseconds);
    }
}
