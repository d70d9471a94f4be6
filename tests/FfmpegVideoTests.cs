/*
 * Tests FfmpegVideo's Annex B reader and its ffmpeg lookup. Split joins hand-built units and feeds
 * them to one AnnexBReader in three-byte chunks. It then makes a last empty call with the flush
 * flag set and collects every (key, unit) pair the callback reports, and Join builds the bytes a
 * test expects. The installation test points LINKTV_FFMPEG at a generated shell script whose
 * printed lines FindInstallation parses, then puts the variable back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LinkTV.Tests
{
    public sealed class FfmpegVideoTests
    {
        private static readonly byte[] Delimiter = { 0, 0, 0, 1, 0x09, 0xF0 };
        private static readonly byte[] Sequence = { 0, 0, 0, 1, 0x67, 0x42, 0xC0, 0x1E };
        private static readonly byte[] Parameters = { 0, 0, 0, 1, 0x68, 0xCE, 0x0F };
        private static readonly byte[] Idr = { 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
        private static readonly byte[] Slice = { 0, 0, 1, 0x41, 0x9A, 0x02 };

        /// <summary>
        /// Feeds the stream in three-byte chunks, so start codes span reads.
        /// </summary>
        private static List<Tuple<bool, byte[]>> Split(params byte[][] nals)
        {
            byte[] stream = nals.SelectMany(nal => nal).ToArray();
            var units = new List<Tuple<bool, byte[]>>();
            var reader = new FfmpegVideo.AnnexBReader();
            for (int offset = 0; offset < stream.Length; offset += 3)
            {
                byte[] chunk = stream.Skip(offset).Take(3).ToArray();
                reader.Read(chunk, chunk.Length, false, (key, unit) => units.Add(Tuple.Create(key, unit)));
            }
            // Without this flushing call the last access unit stays buffered and is never
            // reported; here it is the Delimiter and Slice unit.
            reader.Read(new byte[0], 0, true, (key, unit) => units.Add(Tuple.Create(key, unit)));
            return units;
        }

        private static byte[] Join(params byte[][] nals) { return nals.SelectMany(nal => nal).ToArray(); }

        [Fact]
        public void SplitsAccessUnitsWithParameterSetsAfterTheDelimiterOfKeyFrames()
        {
            // The first Delimiter and Idr form a key unit before any parameter sets, and Sequence
            // and Parameters then show up inside the second key unit, right after its delimiter;
            // the last Delimiter and Slice come out as a non-key unit.
            var units = Split(Delimiter, Idr, Sequence, Parameters, Delimiter, Idr, Delimiter, Slice);
            // The first key frame came before any SPS and PPS, so it is dropped.
            Assert.Equal(2, units.Count);
            Assert.True(units[0].Item1);
            Assert.Equal(Join(Delimiter, Sequence, Parameters, Idr), units[0].Item2);
            Assert.False(units[1].Item1);
            Assert.Equal(Join(Delimiter, Slice), units[1].Item2);
        }

        [Fact]
        public void RefusesAnOversizedAccessUnit()
        {
            byte[] huge = new byte[FfmpegVideo.MaxAccessUnitBytes];
            // The buffer starts with the same four bytes as Slice, and the 0xFF fill has no zero
            // bytes, so no further start code appears inside it.
            huge[2] = 1;
            huge[3] = 0x41;
            for (int index = 4; index < huge.Length; index++) huge[index] = 0xFF;
            var reader = new FfmpegVideo.AnnexBReader();
            // This unflushed read leaves Slice pending, so together with a buffer of exactly
            // MaxAccessUnitBytes the data passes the limit and the flushing read must throw.
            reader.Read(Slice, Slice.Length, false, delegate { });
            Assert.Throws<InvalidDataException>(() => reader.Read(huge, huge.Length, true, delegate { }));
        }

        [Fact]
        public void FindsAnInstallationByItsH264CodecLine()
        {
            string fake = Path.Combine(Path.GetTempPath(), "linktv-fake-ffmpeg.exe");
            string configured = Environment.GetEnvironmentVariable("LINKTV_FFMPEG");
            Func<string, FfmpegVideo.Installation> find = delegate(string codecs)
            {
                // The script prints two lines shaped like a codec listing; the hevc line names
                // hevc_nvenc, which must not count for h264.
                File.WriteAllText(fake, "#!/bin/sh\nprintf '%s\\n' ' DEV.L. hevc  H.265 (encoders: hevc_nvenc)' '" + codecs + "'\n");
                // chmod makes the script runnable, so this test needs a Unix-like host.
                System.Diagnostics.Process.Start("chmod", "+x " + fake).WaitForExit();
                // The quotes and trailing space must be trimmed, since Path is compared with the
                // bare file name.
                Environment.SetEnvironmentVariable("LINKTV_FFMPEG", "\"" + fake + "\" ");
                return FfmpegVideo.FindInstallation();
            };
            try
            {
                FfmpegVideo.Installation both = find(" DEV.LS h264  H.264 (decoders: h264) (encoders: libx264 h264_nvenc)");
                Assert.Equal(fake, both.Path);
                Assert.True(both.CanDecode && both.HasNvenc);
                // NVENC needs the encoder listed as well as the encode flag.
                FfmpegVideo.Installation decoder = find(" DEV.LS h264  H.264 (encoders: libx264)");
                Assert.True(decoder.CanDecode && !decoder.HasNvenc);
                // Without the decode flag nothing is returned, even though h264_nvenc is listed.
                Assert.Null(find(" ..V.LS h264  H.264 (encoders: h264_nvenc)"));
            }
            finally
            {
                // Later tests read LINKTV_FFMPEG, such as the preview test, so the configured
                // value must come back.
                Environment.SetEnvironmentVariable("LINKTV_FFMPEG", configured);
                File.Delete(fake);
            }
        }
    }
}
