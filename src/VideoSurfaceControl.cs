using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Vibe.VideoSorter
{
    /// <summary>
    /// Shows the decoder's bgr24 frames scaled to fit and centred on black. SetFrame may be called
    /// from any thread: the frame is copied into the control's own bitmap under _frameLock, because
    /// the decoder reuses its buffer for the next frame, and the repaint is posted to the UI thread.
    /// </summary>
    internal sealed class VideoSurfaceControl : Control
    {
        private readonly object _frameLock = new object();
        private Bitmap _frame;

        public VideoSurfaceControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
        }

        public void SetFrame(byte[] frame, int width, int height)
        {
            lock (_frameLock)
            {
                if (_frame == null || _frame.Width != width || _frame.Height != height)
                {
                    if (_frame != null)
                    {
                        _frame.Dispose();
                    }

                    _frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                }

                // Bitmap rows are padded to four bytes, so the frame is copied row by row. The
                // byte order of Format24bppRgb in memory is blue, green, red, as bgr24 gives.
                BitmapData data = _frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    for (int row = 0; row < height; row++)
                    {
                        Marshal.Copy(frame, row * width * 3, data.Scan0 + row * data.Stride, width * 3);
                    }
                }
                finally
                {
                    _frame.UnlockBits(data);
                }
            }

            RequestRepaint();
        }

        public void ClearFrame()
        {
            lock (_frameLock)
            {
                if (_frame != null)
                {
                    _frame.Dispose();
                    _frame = null;
                }
            }

            RequestRepaint();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            lock (_frameLock)
            {
                if (_frame == null)
                {
                    return;
                }

                double scale = Math.Min(ClientSize.Width / (double)_frame.Width, ClientSize.Height / (double)_frame.Height);
                int width = (int)(_frame.Width * scale);
                int height = (int)(_frame.Height * scale);
                e.Graphics.DrawImage(_frame, (ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            }
        }

        /// <summary>
        /// A control without a handle, or one that is closing, has nothing to repaint.
        /// </summary>
        private void RequestRepaint()
        {
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke((MethodInvoker)Invalidate);
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearFrame();
            }

            base.Dispose(disposing);
        }
    }
}
