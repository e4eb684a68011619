/*
 * Support for the UI tests: TestMedia makes folders and clip files, Ui opens a MainForm and
 * reaches its private fields and methods by reflection, and ModalAnswers closes modal windows that
 * would otherwise block the test's thread. Everything runs on the test's own thread, and Ui pumps
 * the Windows Forms message loop with Application.DoEvents so that posted repaints, timers and the
 * form's events get processed. A ModalAnswers created before a form opens also catches boxes shown
 * while the folder loads, because its timer ticks inside the modal window's own message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit.Sdk;

namespace Vibe.VideoSorter.Tests
{
    /// <summary>
    /// Clips made at test time with ffmpeg's lavfi sources, in a fresh folder whose name has a
    /// space and Cyrillic letters, as a user's folder may.
    /// </summary>
    internal static class TestMedia
    {
        /// <summary>
        /// ffmpeg.exe and ffprobe.exe are expected in an ffmpeg folder next to the test binaries.
        /// </summary>
        public static readonly string ToolsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");

        public static string NewFolder()
        {
            // Eight hex digits of a new GUID keep each test's folder apart from the others.
            string path = Path.Combine(Path.GetTempPath(), "vibe tests", "папка " + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string MakeClip(string folder, string name, double seconds = 2)
        {
            string path = Path.Combine(folder, name);
            // The invariant culture keeps a decimal point, so 2.5 seconds becomes "2.5" and not
            // "2,5" under locales that use a comma.
            string length = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A 320×240 test pattern at 25 frames per second and a 440 Hz tone, both cut to the
            // same length; -y overwrites an existing file, and the output path is quoted because
            // the folder name has spaces.
            string arguments = "-loglevel error -y -f lavfi -i testsrc=duration=" + length + ":size=320x240:rate=25" +
                " -f lavfi -i sine=frequency=440:sample_rate=44100:duration=" + length +
                " -pix_fmt yuv420p \"" + path + "\"";
            // With UseShellExecute false, ffmpeg starts directly; the wait blocks until it ends,
            // and a non-zero exit code fails the test setup.
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(ToolsDirectory, "ffmpeg.exe"), arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("ffmpeg could not make " + name);
                }
            }

            return path;
        }

        /// <summary>
        /// Files with a clip's name but no picture: enough where nothing is played.
        /// </summary>
        public static string Touch(string folder, params string[] names)
        {
            foreach (string name in names)
            {
                // The content is plain text, so any attempt to decode it as video fails.
                File.WriteAllText(Path.Combine(folder, name), "not a video");
            }

            return folder;
        }
    }

    /// <summary>
    /// Drives MainForm as a user would: private handlers through reflection, the message loop
    /// pumped on the test's thread, modal windows answered from a Windows Forms timer.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Covers both instance and static members, public or not, so one lookup serves private
        /// handlers and static helpers alike.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static MainForm OpenForm(string folder)
        {
            // Showing the form and then pumping once lets it process the messages from being shown
            // before a folder is opened.
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            if (folder != null)
            {
                // A null folder leaves the form with no folder open.
                Call(form, "OpenDirectory", folder);
            }

            return form;
        }

        public static object Call(object target, string name, params object[] arguments)
        {
            // A Type as the target means a static method: the lookup uses that type, and Invoke
            // gets null for the instance.
            Type type = target as Type ?? target.GetType();
            try
            {
                // Lookup is by name alone, so the name must match a single method.
                return type.GetMethod(name, Members).Invoke(target is Type ? null : target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception, so assertions and test output see it rather
                // than the reflection wrapper.
                throw ex.InnerException;
            }
        }

        public static void Click(MainForm form, string handler)
        {
            // Event handlers take a sender and EventArgs; the sender here is null.
            Call(form, handler, null, EventArgs.Empty);
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Members).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Members).SetValue(target, value);
        }

        public static bool Key(MainForm form, Keys key)
        {
            // ProcessCmdKey gets an empty Message with the key data, and its return value tells
            // whether the form handled the key.
            return (bool)Call(form, "ProcessCmdKey", new Message(), key);
        }

        /// <summary>
        /// Types a category's name and hotkey and presses "Добавить".
        /// </summary>
        public static void AddCategory(MainForm form, string name, string hotkey)
        {
            // The text boxes are filled directly, and the click handler reads them.
            Get<TextBox>(form, "_categoryTextBox").Text = name;
            Get<TextBox>(form, "_hotkeyTextBox").Text = hotkey;
            Click(form, "AddCategoryButton_Click");
        }

        public static List<string> Clips(MainForm form)
        {
            // _videoFiles holds full paths; only the file names are returned, so tests need not
            // build paths inside their temp folders.
            return Get<List<string>>(form, "_videoFiles").Select(Path.GetFileName).ToList();
        }

        public static List<string> CategoryButtons(MainForm form)
        {
            // Every control in the flow panel is taken as a category button, and their texts are
            // returned in panel order.
            return Get<Control>(form, "_categoryFlowPanel").Controls.Cast<Control>().Select(button => button.Text).ToList();
        }

        public static FfmpegVideoPlayer Player(MainForm form)
        {
            return Get<FfmpegVideoPlayer>(form, "_player");
        }

        public static string Label(MainForm form, string name)
        {
            return Get<Control>(form, name).Text;
        }

        public static void PumpUntil(Func<bool> condition, string what, int timeoutMilliseconds = 20000)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The condition is tested before each pump, so one that already holds returns at once;
            // otherwise messages are pumped every 10 ms until it holds or the timeout passes,
            // which fails the test with a message naming what was awaited.
            while (!condition())
            {
                if (waited.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    throw new XunitException("Timed out waiting for " + what);
                }

                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Reuses PumpUntil with a timeout 5 seconds longer than the wait, so the elapsed-time
            // condition is met before the timeout can fire.
            PumpUntil(() => waited.ElapsedMilliseconds >= milliseconds, "time", milliseconds + 5000);
        }

        /// <summary>
        /// Samples the surface as it is painted on screen.
        /// </summary>
        public static bool SurfaceShowsPicture(MainForm form)
        {
            Control surface = Get<Control>(form, "_videoSurface");
            // DrawToBitmap renders the control through its own paint code into an off-screen
            // bitmap.
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(surface.Width, surface.Height))
            {
                surface.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, surface.Width, surface.Height));
                // Only the centre pixel is read: a picture scaled to fit is centred, while an
                // empty surface stays black and sums to 0.
                System.Drawing.Color centre = bitmap.GetPixel(surface.Width / 2, surface.Height / 2);
                return centre.R + centre.G + centre.B > 0;
            }
        }
    }

    /// <summary>
    /// Answers every modal window (message box or dialog) that opens while it lives: records its
    /// caption and text, then closes it with the given answer.
    /// </summary>
    internal sealed class ModalAnswers : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, also while a modal window runs its own
        /// message loop, so it can reach the window that is blocking the test.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        public ModalAnswers(DialogResult answer)
        {
            _timer.Interval = 100;
            _timer.Tick += delegate
            {
                // The open forms are copied into a list before the loop, since closing a form by
                // setting DialogResult may change Application.OpenForms; Modal picks out windows
                // shown with ShowDialog.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && !form.IsDisposed).ToList())
                {
                    // Message boxes keep their text in a private msgbox_text field; any other
                    // dialog is described by joining the texts of its controls.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Shown.Add(form.Text + ": " + (text != null ? (string)text.GetValue(form) : string.Join(" ", form.Controls.Cast<Control>().Select(control => control.Text))));
                    // Setting DialogResult on a modal form ends its ShowDialog with that answer.
                    form.DialogResult = answer;
                }
            };
            _timer.Start();
        }

        public List<string> Shown { get; } = new List<string>();

        public string All
        {
            // Joins the records with "\n", so a single Contains can search every recorded window.
            get { return string.Join("\n", Shown); }
        }

        public void Dispose()
        {
            // Once the timer is disposed, windows that open later are no longer answered.
            _timer.Dispose();
        }
    }
}
