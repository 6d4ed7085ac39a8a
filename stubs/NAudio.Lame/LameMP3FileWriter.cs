// Stand-in for NAudio.Lame, which NuGet does not serve: LameMP3FileWriter, the Stream that
// AudioConvertion.WaveToMP3 copies a 16-bit PCM WAV into to get an MP3 file. It encodes with LAME
// itself, Debian's libmp3lame0 (libmp3lame.so.0, reached as "libmp3lame" through the dllmap of
// build/NAudio.Lame.dll.config), at the bit rate it is given (LAME lowers it to what the sample
// rate allows: 64 kbps at 8 kHz). Disposing it flushes LAME and closes the file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private const string Lib = "libmp3lame";
        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lib)] private static extern int lame_set_mode(IntPtr gfp, int mode);
        [DllImport(Lib)] private static extern int lame_set_bWriteVbrTag(IntPtr gfp, int write);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int size);
        [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples, byte[] mp3, int size);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr gfp);

        private const int MonoMode = 3, JointStereoMode = 1;
        private readonly WaveFormat format;
        private Stream output;
        private IntPtr lame;
        private byte[] pending = new byte[0];
        private byte[] mp3 = new byte[8192];

        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
        {
            // Only 16-bit PCM is accepted here, while NAudio.Lame also encodes 32-bit IEEE float
            // input.
            if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels < 1 || format.Channels > 2)
                throw new ArgumentException("Only 16-bit PCM, mono or stereo, can be encoded to MP3", "format");
            this.format = format;
            lame = lame_init();
            if (lame == IntPtr.Zero)
                throw new InvalidOperationException("lame_init failed");
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, format.Channels);
            lame_set_brate(lame, bitRate);
            lame_set_mode(lame, format.Channels == 1 ? MonoMode : JointStereoMode);
            lame_set_bWriteVbrTag(lame, 0);
            if (lame_init_params(lame) < 0)
            {
                lame_close(lame);
                lame = IntPtr.Zero;
                throw new ArgumentException("LAME refuses " + format + " at " + bitRate + " kbps");
            }
            output = File.Create(outFileName);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (lame == IntPtr.Zero)
                throw new ObjectDisposedException(GetType().Name);
            byte[] data = new byte[pending.Length + count];
            Buffer.BlockCopy(pending, 0, data, 0, pending.Length);
            Buffer.BlockCopy(buffer, offset, data, pending.Length, count);
            int frames = data.Length / format.BlockAlign;
            int bytes = frames * format.BlockAlign;
            pending = new byte[data.Length - bytes];
            Buffer.BlockCopy(data, bytes, pending, 0, pending.Length);
            if (frames == 0)
                return;
            short[] pcm = new short[bytes / 2];
            Buffer.BlockCopy(data, 0, pcm, 0, bytes);
            if (mp3.Length < frames * 5 / 4 + 7200)
                mp3 = new byte[frames * 5 / 4 + 7200];
            int n = format.Channels == 1
                ? lame_encode_buffer(lame, pcm, pcm, frames, mp3, mp3.Length)
                : lame_encode_buffer_interleaved(lame, pcm, frames, mp3, mp3.Length);
            if (n < 0)
                throw new IOException("lame_encode_buffer failed: " + n);
            output.Write(mp3, 0, n);
        }

        public override void Flush()
        {
            output?.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (lame != IntPtr.Zero)
            {
                int n = lame_encode_flush(lame, mp3, mp3.Length);
                if (n > 0 && disposing)
                    output.Write(mp3, 0, n);
                lame_close(lame);
                lame = IntPtr.Zero;
            }
            if (disposing && output != null)
            {
                output.Dispose();
                output = null;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => lame != IntPtr.Zero;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
