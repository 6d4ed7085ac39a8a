using System;
using NAudio.Codecs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PacketDotNet;
using PacketDotNet.Utils;

namespace Recit
{
    /// <summary>
    /// Plays the listened channel on a WaveOut device: from the local recorder (networkMode
    /// false) or from the UDP datagrams of a network recorder; one volume per call direction.
    /// Each datagram holds an RTP packet; its PCMU/PCMA payload is decoded into the buffer of its
    /// direction (0, what the caller sends: volumeProviderTo; 1: volumeProviderFrom), and the two
    /// are mixed into the device.
    /// </summary>
    public class OnLinePlayer
    {
        public VolumeWaveProvider16 volumeProviderTo;
        public VolumeWaveProvider16 volumeProviderFrom;
        BufferedWaveProvider bufferTo, bufferFrom;
        IWaveProvider mixer;
        WaveOut waveOut;
        bool networkMode;
        int channel = -1;

        public OnLinePlayer(bool networkMode, int waveOutDeviceNumber)
        {
            this.networkMode = networkMode;
            WaveFormat format = new WaveFormat(8000, 16, 1);
            bufferTo = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
            bufferFrom = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
            volumeProviderTo = new VolumeWaveProvider16(bufferTo);
            volumeProviderFrom = new VolumeWaveProvider16(bufferFrom);
            mixer = new MixingSampleProvider(new[] { volumeProviderTo.ToSampleProvider(), volumeProviderFrom.ToSampleProvider() }).ToWaveProvider16();
            // The local recorder hands the listened channel's packets as [channel][direction][RTP].
            if (!networkMode)
                SIP_Recorder.Recorder.EvtListenedPacketReceived += Recorder_EvtListenedPacketReceived;
            ReInitWithDevice(waveOutDeviceNumber);
        }

        public void ReInitWithDevice(int device)
        {
            bool playing = waveOut != null && waveOut.PlaybackState == PlaybackState.Playing;
            if (waveOut != null)
                waveOut.Dispose();
            waveOut = new WaveOut { DeviceNumber = device };
            waveOut.Init(mixer);
            if (playing)
                waveOut.Play();
        }

        public void StartPlayer(int chan)
        {
            channel = chan;
            bufferTo.ClearBuffer();
            bufferFrom.ClearBuffer();
            waveOut.Play();
        }

        public void StopPlayer(int chan)
        {
            channel = chan;
            waveOut.Stop();
        }

        void Recorder_EvtListenedPacketReceived(int chan, int direction, byte[] payload)
        {
            byte[] rtp = new byte[payload.Length - 2];
            Array.Copy(payload, 2, rtp, 0, rtp.Length);
            PacketProcessing_EvtAudioBufferReceived(chan, null, null, direction, rtp);
        }

        public void PacketProcessing_EvtAudioBufferReceived(int chan, string protocol, string uniqueID, int direction, byte[] rtpPayload)
        {
            if (chan != channel)
                return;
            RtpPacket rtp = new RtpPacket(new ByteArraySegment(rtpPayload), null);
            byte[] payload = rtp.PayloadData;
            if (payload == null || (rtp.PayloadType != 0 && rtp.PayloadType != 8))
                return;
            byte[] pcm = new byte[payload.Length * 2];
            for (int i = 0; i < payload.Length; i++)
            {
                short sample = rtp.PayloadType == 0 ? MuLawDecoder.MuLawToLinearSample(payload[i]) : ALawDecoder.ALawToLinearSample(payload[i]);
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            (direction == 0 ? bufferTo : bufferFrom).AddSamples(pcm, 0, pcm.Length);
        }

        /// <summary>
        /// Closes the device; the page may close a player twice (Stop, then Dispose).
        /// </summary>
        public void Close()
        {
            if (!networkMode)
                SIP_Recorder.Recorder.EvtListenedPacketReceived -= Recorder_EvtListenedPacketReceived;
            if (waveOut != null)
                waveOut.Dispose();
            waveOut = null;
        }
    }
}
