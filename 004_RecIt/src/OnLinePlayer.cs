using NAudio.Wave;

namespace Recit
{
    /// <summary>
    /// Plays the listened channel on a WaveOut device: from the local recorder (networkMode
    /// false) or from the UDP datagrams of a network recorder; one volume per call direction.
    /// </summary>
    public class OnLinePlayer
    {
        public VolumeWaveProvider16 volumeProviderTo;
        public VolumeWaveProvider16 volumeProviderFrom;

        public OnLinePlayer(bool networkMode, int waveOutDeviceNumber)
        {
        }

        public void ReInitWithDevice(int device)
        {
        }

        public void StartPlayer(int chan)
        {
        }

        public void StopPlayer(int chan)
        {
        }

        public void PacketProcessing_EvtAudioBufferReceived(int chan, string protocol, string uniqueID, int direction, byte[] rtpPayload)
        {
        }

        public void Close()
        {
        }
    }
}
