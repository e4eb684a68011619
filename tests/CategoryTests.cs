/*
 * Checks category handling in MainForm: adding a category creates its folder and a coloured
 * button, names and hotkeys are validated, a hotkey press moves the current clip into that
 * category's folder, and deleting a category keeps its folder. Most tests drive private members
 * through reflection via Ui, using TestMedia files that have clip names but hold no picture. Where
 * a message box is expected, a ModalAnswers instance is created before the form, so every modal
 * window opened during the test is recorded and closed with a fixed answer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Vibe.VideoSorter.Tests
{
    public class CategoryTests
    {
        /// <summary>
        /// Calls the private TryAddCategory directly. Its third parameter is an out value, which
        /// reflection writes back into the arguments array, so arguments[2] holds the error text
        /// after the call, or null when the category was added.
        /// </summary>
        private static string TryAdd(MainForm form, string name, char hotkey)
        {
            object[] arguments = { name, hotkey, null };
            typeof(MainForm).GetMethod("TryAddCategory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, arguments);
            return (string)arguments[2];
        }

        [Fact]
        public void AddingACategoryMakesItsFolderAndButton()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(folder))
            {
                // The hotkey is typed as a lowercase Cyrillic letter, and the button text asserted
                // below shows it in uppercase after the name.
                Ui.AddCategory(form, "Хорошие", "ф");
                Assert.True(Directory.Exists(Path.Combine(folder, "Хорошие")));
                Button button = (Button)Ui.Get<Control>(form, "_categoryFlowPanel").Controls[0];
                Assert.Equal("Хорошие [Ф]", button.Text);
                // The first category button gets this pale red colour.
                Assert.Equal(Color.FromArgb(255, 204, 204).ToArgb(), button.BackColor.ToArgb());

                // Latin 'a' is on the same physical key as the Cyrillic letter used above, so this
                // add is refused with a message box and creates neither a folder nor a second
                // button.
                Ui.AddCategory(form, "Другие", "a");
                Assert.Contains("Эта клавиша уже используется другой категорией.", answers.All);
                Assert.False(Directory.Exists(Path.Combine(folder, "Другие")));
                Assert.Single(Ui.CategoryButtons(form));
            }
        }

        [Fact]
        public void CategoryNamesAreChecked()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4");

            using (MainForm form = Ui.OpenForm(folder))
            {
                // A name made only of whitespace counts as empty; '\0' stands for no hotkey.
                Assert.Equal("Введите название категории.", TryAdd(form, " ", '\0'));
                // A path separator and a trailing dot are both refused with the same message.
                foreach (string name in new[] { "a/b", "name." })
                {
                    Assert.Equal("Название категории содержит недопустимые символы или окончание.", TryAdd(form, name, '\0'));
                }

                // Reserved device names are refused in any case, with an extension, and with a
                // space before the dot.
                foreach (string name in new[] { "con.txt", "COM1", "CON .x" })
                {
                    Assert.StartsWith("Это название зарезервировано Windows.", TryAdd(form, name, '\0'));
                }

                // The session file's name is matched without regard to case.
                Assert.Equal("Название категории совпадает с именем файла настройки.", TryAdd(form, "vibe video sorter.CFG", '\0'));
                // COM0 and LPT10 are not among the reserved names, so both are accepted.
                Assert.Null(TryAdd(form, "COM0", '\0'));
                Assert.Null(TryAdd(form, "LPT10", '\0'));
                // Duplicate names are matched without regard to case, so com0 clashes with COM0.
                Assert.Equal("Категория с таким именем уже существует.", TryAdd(form, "com0", '\0'));

                // A plain file with the category's name blocks creating its folder; the error
                // begins with a fixed prefix and goes on with further text.
                File.WriteAllText(Path.Combine(folder, "file"), string.Empty);
                Assert.StartsWith("Создать категорию нельзя", TryAdd(form, "file", '\0'));
                // Only the two accepted names got buttons, and a button without a hotkey shows the
                // bare name.
                Assert.Equal(new[] { "COM0", "LPT10" }, Ui.CategoryButtons(form));
            }
        }

        [Fact]
        public void HotkeysResolveByPhysicalKey()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4");

            using (MainForm form = Ui.OpenForm(folder))
            {
                // NormalizeHotkey turns the lowercase Cyrillic letter into the stored uppercase
                // form, which is then passed on as a char.
                Assert.Null(TryAdd(form, "Один", (char)Ui.Call(form, "NormalizeHotkey", "ф")));
                Assert.Null(TryAdd(form, "Два", '5'));
                Assert.Null(TryAdd(form, "Три", 'B'));

                // GetPressedHotkey maps a physical key back to a stored hotkey: Keys.A resolves to
                // the Cyrillic letter because that category holds the key.
                Assert.Equal('Ф', Ui.Call(form, "GetPressedHotkey", Keys.A));
                // The number row and the numeric keypad give the same digit, and Shift is ignored.
                Assert.Equal('5', Ui.Call(form, "GetPressedHotkey", Keys.NumPad5));
                Assert.Equal('5', Ui.Call(form, "GetPressedHotkey", Keys.D5));
                Assert.Equal('B', Ui.Call(form, "GetPressedHotkey", Keys.B | Keys.Shift));
                // Leading whitespace is trimmed and lowercase becomes uppercase; punctuation and
                // the letter with an umlaut both give '\0'.
                Assert.Equal('Ж', Ui.Call(form, "NormalizeHotkey", " ж"));
                Assert.Equal('\0', Ui.Call(form, "NormalizeHotkey", "!"));
                Assert.Equal('\0', Ui.Call(form, "NormalizeHotkey", "ä"));

                // A Latin letter and the Cyrillic letter of one key clash, either way round.
                Assert.Equal("Эта клавиша уже используется другой категорией.", TryAdd(form, "Четыре", 'A'));
                Assert.Equal("Эта клавиша уже используется другой категорией.", TryAdd(form, "Пять", 'И'));

                // With a modifier other than Shift no category is moved.
                Assert.False(Ui.Key(form, Keys.B | Keys.Control));
                // The clip list is unchanged, so nothing was moved.
                Assert.Equal(new[] { "a.mp4" }, Ui.Clips(form));
            }
        }

        [Fact]
        public void SortingMovesTheClipAndShowsTheNext()
        {
            // A file with the same name is placed in the category folder first, so the move has to
            // pick a numbered name.
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "clip.mp4", "d.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.OK))
            using (MainForm form = Ui.OpenForm(folder))
            {
                Ui.AddCategory(form, "Хорошие", "ф");
                Ui.AddCategory(form, "Цифра", "7");
                TestMedia.Touch(Path.Combine(folder, "Хорошие"), "clip.mp4");

                // Keys.A moves clip.mp4 into Хорошие as 'clip (1).mp4'; the list shrinks to one
                // clip and the counter reads 1 of 1.
                Assert.True(Ui.Key(form, Keys.A));
                Assert.True(File.Exists(Path.Combine(folder, "Хорошие", "clip (1).mp4")));
                Assert.False(File.Exists(Path.Combine(folder, "clip.mp4")));
                Assert.Equal("d.mp4", Ui.Label(form, "_fileNameLabel"));
                Assert.Equal("1 из 1", Ui.Label(form, "_counterLabel"));

                // Moving the last clip empties the list and shows the end-of-list message.
                Assert.True(Ui.Key(form, Keys.NumPad7));
                Assert.True(File.Exists(Path.Combine(folder, "Цифра", "d.mp4")));
                Assert.Contains("Список просмотрен", answers.All);
                Assert.Empty(Ui.Clips(form));
            }
        }

        [Fact]
        public void ATakenNameGetsTheNextFreeNumber()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "clip.mp4");
            // The static private method is reached by passing the Type; it returns a full path, of
            // which only the file name is compared.
            Func<string> target = () => Path.GetFileName((string)Ui.Call(typeof(MainForm), "GetAvailableTargetPath", folder, "clip.mp4"));

            // clip.mp4 already exists in the folder, so the first free name is 'clip (1).mp4'.
            Assert.Equal("clip (1).mp4", target());
            // A directory with the candidate name counts as taken too, so the next number is used.
            Directory.CreateDirectory(Path.Combine(folder, "clip (1).mp4"));
            Assert.Equal("clip (2).mp4", target());
        }

        [Fact]
        public void DeletingACategoryKeepsItsFolderAndExcludesTheName()
        {
            string folder = TestMedia.Touch(TestMedia.NewFolder(), "a.mp4");

            using (ModalAnswers answers = new ModalAnswers(DialogResult.Yes))
            using (MainForm form = Ui.OpenForm(folder))
            {
                Ui.AddCategory(form, "Хорошие", "ф");
                Ui.AddCategory(form, "Плохие", "");
                Control button = Ui.Get<Control>(form, "_categoryFlowPanel").Controls[0];

                // A right-button mouse-up on a category button asks whether to delete it, and
                // ModalAnswers answers Yes.
                Ui.Call(button, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                Assert.Contains("Удалить категорию 'Хорошие'?", answers.All);
                Assert.Equal(new[] { "Плохие" }, Ui.CategoryButtons(form));
                // The remaining button now has the first colour, so colours follow the button's
                // position rather than the category.
                Assert.Equal(Color.FromArgb(255, 204, 204).ToArgb(), Ui.Get<Control>(form, "_categoryFlowPanel").Controls[0].BackColor.ToArgb());
                Assert.True(Directory.Exists(Path.Combine(folder, "Хорошие")));
                // The deleted name stays in the session file with no hotkey attribute.
                Assert.Contains("<Category name=\"Хорошие\" />", File.ReadAllText(Path.Combine(folder, "Vibe Video Sorter.cfg")));

                // Its hotkey is free again.
                Assert.False(Ui.Key(form, Keys.A));
                Assert.Equal(new[] { "a.mp4" }, Ui.Clips(form));
            }
        }
    }
}
