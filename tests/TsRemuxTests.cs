namespace TsRemux.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;

    public class TsRemuxTests
    {
        /// <summary>
        /// Above 2^32, so bit 32 is set and the packing of the top and lowest bits is exercised.
        /// </summary>
        private const long Pcr = 0x123456789L;

        private static bool RemuxFile(string inputPath, string outputPath, out string message)
        {
            object[] args = { inputPath, outputPath, null };
            MethodInfo method = typeof(TsRemux).GetMethod("RemuxFile", BindingFlags.NonPublic | BindingFlags.Instance);
            bool result = (bool) method.Invoke(new TsRemux(), args);
            message = (string) args[2];
            return result;
        }

        // A clip of three packets: a PCR, a PES start with PTS and DTS, and a PCR 3600 later
        // followed by a PES start with a PTS only. Every timestamp is moved by shift, so the
        // second of two clips should come out moved by 7200.
        private static byte[] Clip(int packetSize, long shift)
        {
            byte[] clip = new byte[packetSize * 3];
            for (int i = 0; i < clip.Length; i++)
            {
                // Filler i % 251 gives packets differing bytes, so any byte written to the wrong
                // place shows in the comparison.
                clip[i] = (byte) (i % 251);
            }
            for (int n = 0; n < 3; n++)
            {
                int p = (n * packetSize) + packetSize - 188;
                // Keeps the first byte of a 192-byte packet off 0x47 so the file is detected as
                // 192-byte; for 188 the header overwrites it.
                clip[n * packetSize] = (byte) (0x20 + n);
                byte[] header = n == 1 ? new byte[] { 0x47, 0x41, 0x00, 0x10 } : new byte[] { 0x47, (byte) (n == 0 ? 0x01 : 0x41), 0x00, (byte) (n == 0 ? 0x20 : 0x30) };
                header.CopyTo(clip, p);
                p += 4;
                if (n != 1)
                {
                    // 183 fills the first packet with its adaptation field; 7 is the flags byte
                    // plus six PCR bytes.
                    clip[p] = (byte) (n == 0 ? 183 : 7);
                    clip[p + 1] = 0x10;
                    // The two PCRs of a clip are 3600 apart, which becomes the interval placing
                    // the next clip.
                    long pcr = Pcr + (n * 1800) + shift;
                    // Reserved bits are all set and the extension is 0x23, so the comparison
                    // checks they survive.
                    new byte[] { (byte) (pcr >> 25), (byte) (pcr >> 17), (byte) (pcr >> 9), (byte) (pcr >> 1), (byte) (((int) (pcr & 1) << 7) | 0x7f), 0x23 }.CopyTo(clip, p + 2);
                    p += 8;
                }
                if (n != 0)
                {
                    // Byte 0x84 passes the '10' marker check; 0xc0 flags a PTS and a DTS, 0x80 a
                    // PTS only.
                    new byte[] { 0, 0, 1, 0xe0, 0, 0, 0x84, (byte) (n == 1 ? 0xc0 : 0x80), 10 }.CopyTo(clip, p);
                    Timestamp(clip, p + 9, 0x30, Pcr + 9000 + (n * 3600) + shift);
                }
                if (n == 1)
                {
                    Timestamp(clip, p + 14, 0x10, Pcr + 6000 + shift);
                }
            }
            return clip;
        }

        private static void Timestamp(byte[] bytes, int i, int prefix, long value)
        {
            value &= 0x1ffffffffL;
            // Marker bits are all set here, and the remux keeps them.
            new byte[] { (byte) (prefix | ((value >> 29) & 0x0e) | 1), (byte) (value >> 22), (byte) (((value >> 14) & 0xfe) | 1), (byte) (value >> 7), (byte) (((value << 1) & 0xfe) | 1) }.CopyTo(bytes, i);
        }

        /// <summary>
        /// Shift 0 makes the second clip's PCR fall back and 900000 makes it leap ten seconds; both
        /// must end up 7200 after the first.
        /// </summary>
        [Theory]
        [InlineData(188, 0)]
        [InlineData(192, 0)]
        [InlineData(188, 900000)]
        public void SecondClipRunsOnOnePcrIntervalAfterTheFirst(int packetSize, long secondClipShift)
        {
            byte[] clip = Clip(packetSize, 0);
            // One byte short of a packet, so it must be copied unchanged.
            byte[] tail = clip.Take(packetSize - 1).ToArray();
            string input = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            File.WriteAllBytes(input, clip.Concat(Clip(packetSize, secondClipShift)).Concat(tail).ToArray());
            string message;

            Assert.True(RemuxFile(input, output, out message), message);
            Assert.Equal(clip.Concat(Clip(packetSize, 7200)).Concat(tail).ToArray(), File.ReadAllBytes(output));
        }

        [Fact]
        public void MissingOrWrongInputIsReported()
        {
            string input = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            // Neither byte 0 nor byte 4 is 0x47.
            File.WriteAllBytes(input, new byte[] { 0, 1, 2, 3, 4, 5 });
            string message;
            Assert.False(RemuxFile(input, output, out message));
            Assert.Equal("输入文件不是MTS/M2TS/TS格式的视频文件", message);
            // The open fails, and the exception's message is returned.
            Assert.False(RemuxFile(input + ".missing", output, out message));
            Assert.NotEmpty(message);
            Assert.False(RemuxFile("", output, out message));
            Assert.Equal("没有指定输入文件", message);
            Assert.False(RemuxFile(input, "", out message));
            Assert.Equal("没有指定输出文件", message);
        }
    }
}
