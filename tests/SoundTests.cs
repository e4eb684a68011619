/*
 * Checks that moving the volume bar during playback scales the audio actually written out. A
 * four-second clip plays while an environment variable routes sound output to a PCM file. After
 * one second the bar is set to 50, and the level late in the clip must be about half that of the
 * start.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Vibe.VideoSorter.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// Returns the root-mean-square of the 16-bit samples between two times, stepping two bytes
        /// so both channels count.
        /// </summary>
        private static double Loudness(byte[] pcm, double fromSeconds, double toSeconds)
        {
            // 16-bit stereo at 44,100 Hz: 176,400 bytes a second.
            int from = (int)(fromSeconds * 44100) * 4;
            int to = Math.Min(pcm.Length, (int)(toSeconds * 44100) * 4);
            double sum = 0;
            for (int offset = from; offset < to; offset += 2)
            {
                double sample = BitConverter.ToInt16(pcm, offset);
                sum += sample * sample;
            }

            // The divisor counts samples, not bytes: for 0 to 0.5 s, 88,200 bytes give 44,100
            // samples.
            return Math.Sqrt(sum / ((to - from) / 2));
        }

        [Fact]
        public void TheVolumeBarSetsTheLevelOfTheSoundOutput()
        {
            string folder = TestMedia.NewFolder();
            TestMedia.MakeClip(folder, "tone.mp4", 4);
            string output = Path.Combine(folder, "output.pcm");
            Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);

            try
            {
                using (MainForm form = Ui.OpenForm(folder))
                {
                    FfmpegVideoPlayer player = Ui.Player(form);
                    Ui.Click(form, "PlayPauseButton_Click");
                    Ui.PumpUntil(() => player.Position > TimeSpan.FromSeconds(1), "a second of playback");
                    Ui.Get<TrackBar>(form, "_volumeBar").Value = 50;
                    Assert.Equal(50, player.Volume);
                    Ui.PumpUntil(() => player.Position > TimeSpan.FromSeconds(3.2), "the rest of the clip");
                    form.Close();
                }
            }
            finally
            {
                // Cleared in finally so later tests don't write to this file.
                Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", null);
            }

            byte[] pcm = File.ReadAllBytes(output);
            // More than three seconds must exist so the 2.6–3.1 s window holds real data.
            Assert.True(pcm.Length > 3 * 176400, "PCM written: " + pcm.Length);
            double full = Loudness(pcm, 0, 0.5);
            double half = Loudness(pcm, 2.6, 3.1);
            Assert.True(full > 1000, "level at 100: " + full);
            // A volume of 50 out of 100 should halve the amplitude.
            Assert.InRange(half / full, 0.45, 0.55);
        }
    }
}
