/*
 * Runs clips made by ffmpeg through FfmpegVideoPlayer, both alone and inside MainForm: checking
 * the tools folder, play and pause with the move to the next clip, a seek while paused that still
 * draws a frame, and play after the end. The tests wait by pumping the message loop with
 * Ui.PumpUntil, since the surface repaints through calls posted to the UI thread.
 */
using System;
using System.IO;
using Xunit;

namespace Vibe.VideoSorter.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void StartChecksTheToolsFolder()
        {
            string error;
            // The error text is passed as the assertion message, so a failing check shows its
            // reason.
            Assert.True(FfmpegVideoPlayer.ValidateTools(TestMedia.ToolsDirectory, out error), error);

            string tools = TestMedia.NewFolder();
            // Copying only ffprobe.exe leaves ffmpeg.exe as the one missing tool, and the error
            // names only it.
            File.Copy(Path.Combine(TestMedia.ToolsDirectory, "ffprobe.exe"), Path.Combine(tools, "ffprobe.exe"));
            Assert.False(FfmpegVideoPlayer.ValidateTools(tools, out error));
            Assert.Contains("ffmpeg.exe", error);
            Assert.DoesNotContain("ffprobe.exe", error);

            // A tool that is there but does not answer -version is refused by name too.
            File.WriteAllText(Path.Combine(tools, "ffmpeg.exe"), "#!/bin/sh\nexit 3\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(tools, "ffmpeg.exe") + "\"").WaitForExit();
            // The validator rejects it, and its error names the tool and includes the exit code 3.
            Assert.False(FfmpegVideoPlayer.ValidateTools(tools, out error));
            Assert.Contains("ffmpeg.exe", error);
            Assert.Contains("3", error);
        }

        [Fact]
        public void PlayPauseAndTheNextClipAtTheEnd()
        {
            string folder = TestMedia.NewFolder();
            TestMedia.MakeClip(folder, "a.mp4");
            TestMedia.MakeClip(folder, "b.mp4");

            using (MainForm form = Ui.OpenForm(folder))
            {
                FfmpegVideoPlayer player = Ui.Player(form);
                Assert.Equal("1 из 2", Ui.Label(form, "_counterLabel"));

                Ui.Click(form, "PlayPauseButton_Click");
                // Requiring both a position past half a second and a non-black surface centre
                // shows that decoding and painting have both begun.
                Ui.PumpUntil(() => player.Position > TimeSpan.FromSeconds(0.5) && Ui.SurfaceShowsPicture(form), "the first clip to play");
                Assert.Equal(FfmpegPlaybackState.Playing, player.State);

                Ui.Click(form, "PlayPauseButton_Click");
                Assert.Equal(FfmpegPlaybackState.Paused, player.State);
                TimeSpan paused = player.Position;
                // After 700 ms of pumping while paused, the position has not moved.
                Ui.Pump(700);
                Assert.Equal(paused, player.Position);
                Assert.Equal("Пуск", Ui.Label(form, "_playPauseButton"));
                // The label shows whole seconds of the position against the 2-second length; at
                // 1.3 s, for example, the cast gives 1 and the label starts with "00:01 / 00:02".
                Assert.StartsWith("00:0" + (int)paused.TotalSeconds + " / 00:02", Ui.Label(form, "_timeLabel"));

                Ui.Click(form, "PlayPauseButton_Click");
                // Resuming continues from the pause point instead of starting from zero.
                Assert.True(player.Position >= paused);
                // When the first clip ends, the form moves to index 1 on its own and starts
                // playing it.
                Ui.PumpUntil(() => Ui.Get<int>(form, "_currentIndex") == 1 && player.State == FfmpegPlaybackState.Playing, "the next clip to start");
                Assert.Equal("2 из 2", Ui.Label(form, "_counterLabel"));
                Assert.Equal("b.mp4", Ui.Label(form, "_fileNameLabel"));
                form.Close();
            }
        }

        [Fact]
        public void SeekWhilePausedDrawsAPreviewFrame()
        {
            string folder = TestMedia.NewFolder();
            TestMedia.MakeClip(folder, "a.mp4", 4);

            using (MainForm form = Ui.OpenForm(folder))
            {
                FfmpegVideoPlayer player = Ui.Player(form);
                Ui.Click(form, "PlayPauseButton_Click");
                Ui.PumpUntil(() => player.State == FfmpegPlaybackState.Playing, "playback");
                Ui.Click(form, "PlayPauseButton_Click");
                // The surface is cleared, so any picture seen afterwards must come from the seek.
                Ui.Get<VideoSurfaceControl>(form, "_videoSurface").ClearFrame();
                Ui.Pump(300);
                Assert.False(Ui.SurfaceShowsPicture(form));

                // A value of 750 on the 4-second clip is expected to land at 3 seconds, as
                // asserted below.
                Ui.Get<System.Windows.Forms.TrackBar>(form, "_seekBar").Value = 750;
                // The handler runs as on mouse-up, with a null sender and null arguments.
                Ui.Call(form, "SeekBar_MouseUp", null, null);

                Assert.Equal(FfmpegPlaybackState.Paused, player.State);
                Assert.Equal(TimeSpan.FromSeconds(3), player.Position);
                Ui.PumpUntil(() => Ui.SurfaceShowsPicture(form), "the preview frame");
                // Drawing the preview frame does not start playback: the position still reads 3
                // seconds half a second later.
                Ui.Pump(500);
                Assert.Equal(TimeSpan.FromSeconds(3), player.Position);
                form.Close();
            }
        }

        [Fact]
        public void PlayAfterTheEndStartsAgainFromZero()
        {
            string clip = TestMedia.MakeClip(TestMedia.NewFolder(), "a.mp4", 1);

            // The player is used on its own, with a surface that is never shown on screen.
            using (VideoSurfaceControl surface = new VideoSurfaceControl())
            using (FfmpegVideoPlayer player = new FfmpegVideoPlayer(surface, TestMedia.ToolsDirectory))
            {
                player.Open(clip);
                Ui.PumpUntil(() => player.State == FfmpegPlaybackState.Ended, "the end of the clip");
                // At the end the position equals the duration exactly.
                Assert.Equal(player.Duration, player.Position);

                // Play from the ended state starts the clip again near zero.
                player.Play();
                Assert.Equal(FfmpegPlaybackState.Playing, player.State);
                Assert.True(player.Position < TimeSpan.FromSeconds(0.5));
            }
        }
    }
}
