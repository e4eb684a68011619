/*
 * Checks the per-folder session file: closing and reopening a folder restores its categories, its
 * excluded names and the current clip, while a broken or clashing file leads to a message and not
 * a failure. The session is stored as XML in "Vibe Video Sorter.cfg" inside the sorted folder.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Vibe.VideoSorter.Tests
{
    public class SessionTests
    {
        [Fact]
        public void OpeningTheFolderAgainRestoresTheSession()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4", "b.mp4", "c.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.Yes))
            {
                using (MainForm form = Ui.OpenForm(folder))
                {
                    Ui.AddCategory(form, "Хорошие", "ф");
                    Ui.AddCategory(form, "Без клавиши", "");
                    Ui.AddCategory(form, "Удалённая", "");
                    // Right-clicking the third button deletes Удалённая, answered Yes; its name is
                    // then kept as excluded.
                    Ui.Call(Ui.Get<Control>(form, "_categoryFlowPanel").Controls[2], "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                    // Right moves to b.mp4, which Close saves as the last file.
                    Ui.Key(form, Keys.Right);
                    form.Close();
                }

                using (MainForm form = Ui.OpenForm(folder))
                {
                    Assert.Equal(new[] { "Хорошие [Ф]", "Без клавиши" }, Ui.CategoryButtons(form));
                    // The reopened form resumes at clip 2 of 3.
                    Assert.Equal("2 из 3", Ui.Label(form, "_counterLabel"));
                    Assert.Contains("Удалённая", Ui.Get<System.Collections.Generic.HashSet<string>>(form, "_excludedCategoryNames"));

                    // The restored hotkey still works: Keys.A moves b.mp4 into Хорошие.
                    Assert.True(Ui.Key(form, Keys.A));
                    Assert.True(File.Exists(Path.Combine(folder, "Хорошие", "b.mp4")));
                }
            }
        }

        [Fact]
        public void ADamagedSessionFileStartsAFreshSession()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4", "b.mp4");
            string session = Path.Combine(folder, "Vibe Video Sorter.cfg");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            {
                // The XML is cut off before its closing tags, so it cannot be loaded.
                File.WriteAllText(session, "<VibeSorterSession version=\"1\" application=\"video\"><LastFile>b.mp4</LastFile><Categories>");
                using (MainForm form = Ui.OpenForm(folder))
                {
                    // A fresh session starts on the first clip and is written back at once, so the
                    // damaged file is replaced with LastFile a.mp4.
                    Assert.Contains("Файл настройки 'Vibe Video Sorter.cfg' поврежден или недоступен.", answers.All);
                    Assert.Empty(Ui.CategoryButtons(form));
                    Assert.Equal("1 из 2", Ui.Label(form, "_counterLabel"));
                    Assert.Equal("a.mp4", (string)XDocument.Load(session).Root.Element("LastFile"));
                }

                // Categories that clash in the file are skipped by name; the rest stay.
                File.WriteAllText(session, "<VibeSorterSession version=\"1\" application=\"video\"><Categories>" +
                    "<Category name=\"Один\" hotkey=\"Q\" /><Category name=\"Два\" hotkey=\"й\" /></Categories></VibeSorterSession>");
                // Clearing the record leaves only this form's messages for the next Contains.
                answers.Shown.Clear();
                using (MainForm form = Ui.OpenForm(folder))
                {
                    // Q and й are on the same physical key, so the second category is skipped and
                    // named in the message.
                    Assert.Contains("Некоторые категории из файла настройки пропущены:\nДва", answers.All);
                    Assert.Equal(new[] { "Один [Q]" }, Ui.CategoryButtons(form));
                }
            }
        }
    }
}
