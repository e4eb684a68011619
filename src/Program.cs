/*
 * Starts the app, checking the ffmpeg tools beside the executable and opening the main window only
 * if they pass.
 */
namespace Vibe.VideoSorter;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Must precede any window, including the error box below.
        Application.SetCompatibleTextRenderingDefault(false);
        if (!FfmpegVideoPlayer.ValidateTools(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"), out var error))
        {
            MessageBox.Show(error, "Vibe Video Sorter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Application.Run(new MainForm());
    }
}
