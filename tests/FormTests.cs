/*
 * Exercises MainForm's folder handling through its private members: which files count as clips,
 * navigation with messages at either end of the list, removal of clips that fail to open, the
 * about box and the links in the status strip, and closing. Each test opens a fresh folder from
 * TestMedia. ModalAnswers records every modal window's text so the tests can assert on messages,
 * and its fixed answer decides which way each question goes. Clips made by ffmpeg are used only
 * where playback actually starts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Vibe.VideoSorter.Tests
{
    public class FormTests
    {
        [Fact]
        public void OpeningAFolderListsItsClipsAndWritesTheSession()
        {
            // The extension check ignores case, notes.txt is skipped, and c.mp4 in the subfolder
            // is not listed.
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "b.mp4", "A.MP4", "notes.txt");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            TestMedia.Touch(Path.Combine(folder, "sub"), "c.mp4");
            string empty = TestMedia.NewFolder();

            using (ModalAnswers answers = new ModalAnswers(DialogResult.No))
            using (MainForm form = Ui.OpenForm(folder))
            {
                Assert.Equal(new[] { "A.MP4", "b.mp4" }, Ui.Clips(form));
                Assert.Equal(folder, Ui.Label(form, "_pathTextBox"));
                Assert.Equal("A.MP4", Ui.Label(form, "_fileNameLabel"));
                // The counter shows the current position out of the total number of clips.
                Assert.Equal("1 из 2", Ui.Label(form, "_counterLabel"));
                // Opening a folder writes the session file into it straight away.
                Assert.True(File.Exists(Path.Combine(folder, "Vibe Video Sorter.cfg")));

                // Another folder while clips remain asks first; "No" keeps the session.
                Ui.Click(form, "BrowseButton_Click");
                // The question is found by its caption; the No answer leaves the path box
                // unchanged.
                Assert.Contains("Смена папки", answers.All);
                Assert.Equal(folder, Ui.Label(form, "_pathTextBox"));

                // Calling OpenDirectory directly skips the question; an empty folder ends with a
                // message, an empty list and a blank counter.
                Ui.Call(form, "OpenDirectory", empty);
                Assert.Contains("В выбранной папке нет видео поддерживаемых форматов.", answers.All);
                Assert.Empty(Ui.Clips(form));
                Assert.Equal(string.Empty, Ui.Label(form, "_counterLabel"));
            }
        }

        [Fact]
        public void NavigationByArrowsAndKeys()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4", "b.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(folder))
            {
                // Left on the first clip stays put and reports it, and ProcessCmdKey still returns
                // true, marking the key as handled.
                Assert.True(Ui.Key(form, Keys.Left));
                Assert.Contains("Это первое видео в папке.", answers.All);

                Assert.True(Ui.Key(form, Keys.Right));
                Assert.Equal("2 из 2", Ui.Label(form, "_counterLabel"));
                // Next on the last clip reports the end of the list and leaves the counter at 2 of
                // 2.
                Ui.Click(form, "NextButton_Click");
                Assert.Contains("Список просмотрен", answers.All);
                Assert.Equal("2 из 2", Ui.Label(form, "_counterLabel"));

                Ui.Click(form, "PreviousButton_Click");
                Assert.Equal("a.mp4", Ui.Label(form, "_fileNameLabel"));
            }
        }

        [Fact]
        public void ABrokenClipLeavesTheListAndTheNextIsTried()
        {
            // The first clip by name is a file with no picture, so it fails once play starts and
            // the real clip after it is tried.
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "1 broken.mp4");
            TestMedia.MakeClip(folder, "2 good.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            {
                using (MainForm form = Ui.OpenForm(folder))
                {
                    // The broken clip leaves the list but its file stays on disk, and the good
                    // clip plays.
                    Ui.Click(form, "PlayPauseButton_Click");
                    Assert.Contains("Файл '1 broken.mp4' открыть не удалось", answers.All);
                    Assert.Equal(new[] { "2 good.mp4" }, Ui.Clips(form));
                    Assert.Equal(FfmpegPlaybackState.Playing, Ui.Player(form).State);
                    Assert.True(File.Exists(Path.Combine(folder, "1 broken.mp4")));
                }

                // With only the broken clip left, its failure empties the list and the
                // no-more-clips message appears.
                File.Delete(Path.Combine(folder, "2 good.mp4"));
                using (MainForm form = Ui.OpenForm(folder))
                {
                    Ui.Click(form, "PlayPauseButton_Click");
                    Assert.Contains("Больше нет доступных видео для сортировки.", answers.All);
                    Assert.Empty(Ui.Clips(form));
                }
            }
        }

        [Fact]
        public void ARemovedClipKeepsTheCurrentIndexOnTheSameClip()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4", "b.mp4", "c.mp4", "d.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(folder))
            {
                // The current clip is set to c.mp4 at index 2 before clips around it are removed.
                Ui.Set(form, "_currentIndex", 2);
                // Removing a clip before the current one shifts the index down by one, so it still
                // points at c.mp4; HandleVideoLoadFailure returns true in each case here.
                Assert.True((bool)Ui.Call(form, "HandleVideoLoadFailure", Path.Combine(folder, "a.mp4"), "x"));
                Assert.Equal("c.mp4", Ui.Clips(form)[Ui.Get<int>(form, "_currentIndex")]);

                // The current clip fails: the next one takes its place.
                Assert.True((bool)Ui.Call(form, "HandleVideoLoadFailure", Path.Combine(folder, "c.mp4"), "x"));
                // After c is removed from [b, c, d], d sits at the same index 1 and becomes
                // current.
                Assert.Equal("d.mp4", Ui.Clips(form)[Ui.Get<int>(form, "_currentIndex")]);

                // The last clip fails: the index stays inside the list.
                Assert.True((bool)Ui.Call(form, "HandleVideoLoadFailure", Path.Combine(folder, "d.mp4"), "x"));
                // Removing d from [b, d] at index 1 would leave the index past the end, so it
                // becomes 0 on b.
                Assert.Equal(new[] { "b.mp4" }, Ui.Clips(form));
                Assert.Equal(0, Ui.Get<int>(form, "_currentIndex"));
            }
        }

        [Fact]
        public void AboutDialogAndLinks()
        {
            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(null))
            {
                // LoadAboutIcon returns a 64×64 bitmap, which the test disposes.
                Assert.NotNull(form.Icon);
                using (Bitmap icon = (Bitmap)Ui.Call(form, "LoadAboutIcon"))
                {
                    Assert.Equal(new Size(64, 64), icon.Size);
                }

                // The status strip is found among the main layout's children, and its items are
                // clicked by their visible text.
                StatusStrip status = Ui.Get<Control>(form, "_mainLayout").Controls.OfType<StatusStrip>().Single();
                status.Items.Cast<ToolStripItem>().Single(item => item.Text == "О программе").PerformClick();
                // The about box's caption and its text both appear in the recorded line.
                Assert.Contains("О программе: ", answers.All);
                Assert.Contains(" Vibe Video Sorter Версия 1.0 ", answers.All);

                // No program here opens an address, so the program's own box names it.
                status.Items.Cast<ToolStripItem>().Single(item => item.Text == "Сайт программы").PerformClick();
                status.Items.Cast<ToolStripItem>().Single(item => item.Text == "Поддержать автора").PerformClick();
                // Each link falls back to a message box that names its address when the address
                // cannot be opened.
                Assert.Contains("Не удалось открыть ссылку:\nhttps://author-site.example/vibe-video-sorter/index.html", answers.All);
                Assert.Contains("Не удалось открыть ссылку:\nhttps://author-site.example/donate/index.html", answers.All);
            }
        }

        [Fact]
        public void ClosingStopsPlaybackAndSavesButWaitsForAMove()
        {
            string folder = TestMedia.NewFolder();
            TestMedia.MakeClip(folder, "a.mp4", 3);
            TestMedia.Touch(folder, "b.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(folder))
            {
                FfmpegVideoPlayer player = Ui.Player(form);
                Ui.Click(form, "PlayPauseButton_Click");
                Ui.PumpUntil(() => player.State == FfmpegPlaybackState.Playing, "playback");

                // While the move flag is set, Close shows a wait message and is cancelled; the
                // form and playback carry on.
                Ui.Set(form, "_fileOperationInProgress", true);
                form.Close();
                Assert.Contains("Дождитесь завершения перемещения текущего видео.", answers.All);
                Assert.False(form.IsDisposed);
                Assert.Equal(FfmpegPlaybackState.Playing, player.State);

                // With the flag cleared, Close disposes the form, stops the player and saves the
                // current clip as LastFile.
                Ui.Set(form, "_fileOperationInProgress", false);
                form.Close();
                Assert.True(form.IsDisposed);
                Assert.Equal(FfmpegPlaybackState.Stopped, player.State);
                Assert.Contains("<LastFile>a.mp4</LastFile>", File.ReadAllText(Path.Combine(folder, "Vibe Video Sorter.cfg")));
            }
        }
    }
}
