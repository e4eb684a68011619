/*
 * Plays video files through external FFmpeg tools. ffprobe supplies frame size, frame rate and
 * duration. One ffmpeg process streams scaled raw BGR24 frames that are paced onto the surface,
 * and another streams 44.1 kHz stereo 16-bit PCM that a nested winmm waveOut streamer plays. The
 * reported position comes from a base offset plus a stopwatch, not from the decoded data. Every
 * state change bumps a generation counter under _sync, and each background task checks its
 * captured generation before touching shared state, so loops left over from an earlier start give
 * up quietly. CancelDecoders tears down all tracked processes, and Open must succeed before Play
 * or Seek do anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Vibe.VideoSorter
{
    internal sealed class FfmpegVideoPlayer : IDisposable
    {
        /// <summary>
        /// Upper bound for the "-version" test run in CanStartTool; a tool still running after 8
        /// seconds is killed and reported as failing.
        /// </summary>
        private const int ToolValidationTimeoutMilliseconds = 8000;
        /// <summary>
        /// Target of decoded frames; its client size at start time also bounds the decode
        /// resolution.
        /// </summary>
        private readonly VideoSurfaceControl _surface;
        private readonly string _ffmpegExecutablePath;
        private readonly string _ffprobeExecutablePath;
        /// <summary>
        /// Guards every mutable field below. No call to ffmpeg, waveOut or the surface is made
        /// while holding it, except starting a process.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Serializes process teardown between CancelDecoders and the finally blocks of the loops.
        /// Wherever both locks nest, this one is taken first and _sync second.
        /// </summary>
        private readonly object _decoderShutdownLock = new object();
        /// <summary>
        /// Runs only while Playing. It measures wall time since the last StartPlayback and is reset
        /// on pause, stop, end and failure.
        /// </summary>
        private readonly Stopwatch _playbackClock = new Stopwatch();

        /// <summary>
        /// Token source for the current decoder tasks. StartPlayback creates it, and CancelDecoders
        /// cancels, clears and disposes it.
        /// </summary>
        private CancellationTokenSource _decoderCancellation;
        private Process _videoProcess;
        private Process _audioProcess;
        private Process _previewProcess;
        private WaveOutStreamer _activeWaveOut;

        private string _currentFile;
        private MediaInfo _mediaInfo;
        /// <summary>
        /// Media time at which the current run began, or the frozen position while not playing.
        /// </summary>
        private TimeSpan _basePosition;
        /// <summary>
        /// Percent from 0 to 100. It is applied to each new streamer when it opens and pushed to
        /// the active one by the setter.
        /// </summary>
        private int _volume = 100;
        private FfmpegPlaybackState _state;
        private string _lastError;
        /// <summary>
        /// Incremented on every start, pause, seek, stop, close, end and failure. A task whose
        /// captured value differs from this field is stale and must not change state.
        /// </summary>
        private int _generation;
        private bool _disposed;

        /// <summary>
        /// Only builds the two executable paths and does not check that they exist or run;
        /// ValidateTools does that.
        /// </summary>
        public FfmpegVideoPlayer(VideoSurfaceControl videoSurface, string ffmpegDirectory)
        {
            if (videoSurface == null)
            {
                throw new ArgumentNullException("videoSurface");
            }

            if (string.IsNullOrWhiteSpace(ffmpegDirectory))
            {
                throw new ArgumentException("Папка FFmpeg не указана.", "ffmpegDirectory");
            }

            _surface = videoSurface;
            _ffmpegExecutablePath = Path.Combine(ffmpegDirectory, "ffmpeg.exe");
            _ffprobeExecutablePath = Path.Combine(ffmpegDirectory, "ffprobe.exe");
        }

        /// <summary>
        /// Checks both tools in a fixed order: existence of both files, then a trial run of ffmpeg,
        /// then of ffprobe. The first problem found becomes the user-facing message in error, and
        /// success leaves error null.
        /// </summary>
        public static bool ValidateTools(string ffmpegDirectory, out string error)
        {
            string ffmpegPath = Path.Combine(ffmpegDirectory, "ffmpeg.exe");
            string ffprobePath = Path.Combine(ffmpegDirectory, "ffprobe.exe");
            List<string> missingFiles = new List<string>();

            if (!File.Exists(ffmpegPath))
            {
                missingFiles.Add("ffmpeg.exe");
            }

            if (!File.Exists(ffprobePath))
            {
                missingFiles.Add("ffprobe.exe");
            }

            // Both missing names are listed together, so the user sees everything absent at once
            // rather than one file per attempt.
            if (missingFiles.Count > 0)
            {
                error =
                    "Для работы программы не найдены необходимые файлы:\n" +
                    string.Join("\n", missingFiles.ToArray()) +
                    "\n\nПоместите их в папку 'ffmpeg' рядом с программой.";
                return false;
            }

            string runtimeFailure;
            if (!CanStartTool(ffmpegPath, out runtimeFailure))
            {
                error =
                    "Не удалось запустить ffmpeg.exe.\n\n" +
                    "Техническая причина: " + runtimeFailure;
                return false;
            }

            if (!CanStartTool(ffprobePath, out runtimeFailure))
            {
                error =
                    "Не удалось запустить ffprobe.exe.\n\n" +
                    "Техническая причина: " + runtimeFailure;
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Runs the tool with "-version" and treats a timely zero exit code as usable. Nothing is
        /// redirected, so no pipe has to be drained before WaitForExit. Any exception, such as a
        /// file that cannot be executed, becomes the failure text instead of propagating.
        /// </summary>
        private static bool CanStartTool(string executablePath, out string failure)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executablePath;
                startInfo.Arguments = "-version";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = false;
                startInfo.RedirectStandardError = false;

                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        failure = "Процесс не был создан.";
                        return false;
                    }

                    // A hang is killed so the validation call never leaves a stray process behind.
                    if (!process.WaitForExit(ToolValidationTimeoutMilliseconds))
                    {
                        TryKill(process);
                        failure = "Превышено время ожидания запуска.";
                        return false;
                    }

                    if (process.ExitCode != 0)
                    {
                        failure = "Процесс завершился с кодом " + process.ExitCode.ToString() + ".";
                        return false;
                    }
                }

                failure = null;
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// All public getters lock _sync because background tasks change these fields concurrently.
        /// </summary>
        public FfmpegPlaybackState State
        {
            get
            {
                lock (_sync)
                {
                    return _state;
                }
            }
        }

        public string LastError
        {
            get
            {
                lock (_sync)
                {
                    return _lastError;
                }
            }
        }

        public TimeSpan Duration
        {
            get
            {
                lock (_sync)
                {
                    return _mediaInfo == null ? TimeSpan.Zero : _mediaInfo.Duration;
                }
            }
        }

        /// <summary>
        /// Computed like GetPositionLocked. Example: base 10 s while Playing with the clock at 2.5
        /// s gives 12.5 s, which is clamped to 12 s for a 12-second file. Negative results become
        /// zero, and an unknown (zero) duration disables the upper clamp.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                lock (_sync)
                {
                    TimeSpan result = _basePosition;

                    if (_state == FfmpegPlaybackState.Playing)
                    {
                        result += _playbackClock.Elapsed;
                    }

                    TimeSpan duration = _mediaInfo == null ? TimeSpan.Zero : _mediaInfo.Duration;
                    if (duration > TimeSpan.Zero && result > duration)
                    {
                        result = duration;
                    }

                    return result < TimeSpan.Zero ? TimeSpan.Zero : result;
                }
            }
        }

        public int Volume
        {
            get
            {
                lock (_sync)
                {
                    return _volume;
                }
            }
            // Clamps first, so 150 becomes 100 and -5 becomes 0. The active streamer is captured
            // under the lock, but the winmm volume call is made outside it.
            set
            {
                int normalized = Clamp(value, 0, 100);
                WaveOutStreamer waveOut;

                lock (_sync)
                {
                    _volume = normalized;
                    waveOut = _activeWaveOut;
                }

                if (waveOut != null)
                {
                    waveOut.SetVolume(normalized);
                }
            }
        }

        /// <summary>
        /// Tears down any previous file, probes the new one synchronously (up to 15 s), publishes
        /// its info and starts playback at zero. If Close or Probe throws, no new file is loaded
        /// and the exception reaches the caller.
        /// </summary>
        public void Open(string filePath)
        {
            ThrowIfDisposed();

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Видео не найдено.", filePath);
            }

            Close();
            MediaInfo info = Probe(filePath);

            lock (_sync)
            {
                _currentFile = filePath;
                _mediaInfo = info;
                _basePosition = TimeSpan.Zero;
                _lastError = null;
                _state = FfmpegPlaybackState.Stopped;
            }

            StartPlayback(TimeSpan.Zero);
        }

        /// <summary>
        /// Does nothing while already Playing or with no file loaded. Otherwise it resumes from the
        /// frozen position, which covers Paused, Stopped, Ended and Failed alike.
        /// </summary>
        public void Play()
        {
            ThrowIfDisposed();

            string file;
            TimeSpan position;
            TimeSpan duration;

            lock (_sync)
            {
                if (_state == FfmpegPlaybackState.Playing)
                {
                    return;
                }

                file = _currentFile;
                position = _basePosition;
                duration = _mediaInfo == null ? TimeSpan.Zero : _mediaInfo.Duration;
            }

            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            // A position within 100 ms of the end restarts from zero. After SetEnded the base
            // equals the duration, so Play on an ended 60 s file starts again at 0 s instead of
            // ending at once.
            if (duration > TimeSpan.Zero && position >= duration - TimeSpan.FromMilliseconds(100))
            {
                position = TimeSpan.Zero;
            }

            StartPlayback(position);
        }

        /// <summary>
        /// The position must be frozen before the clock is reset, or the elapsed play time would be
        /// lost. Bumping the generation makes any SetEnded or SetFailed from the old tasks a no-op,
        /// and the processes are killed only after _sync is released.
        /// </summary>
        public void Pause()
        {
            ThrowIfDisposed();

            lock (_sync)
            {
                if (_state != FfmpegPlaybackState.Playing)
                {
                    return;
                }

                _basePosition = GetPositionLocked();
                _playbackClock.Reset();
                _state = FfmpegPlaybackState.Paused;
                _generation++;
            }

            CancelDecoders();
        }

        /// <summary>
        /// Clamps the target to the file: -3 s becomes 0, and 75 s in a 60 s file becomes 60 s.
        /// While Playing, decoding restarts at the target. In any other state the player becomes
        /// Paused at the target and shows a single preview frame.
        /// </summary>
        public void Seek(TimeSpan target)
        {
            ThrowIfDisposed();

            bool wasPlaying;
            string file;
            TimeSpan duration;

            lock (_sync)
            {
                file = _currentFile;
                duration = _mediaInfo == null ? TimeSpan.Zero : _mediaInfo.Duration;
                wasPlaying = _state == FfmpegPlaybackState.Playing;
            }

            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            if (target < TimeSpan.Zero)
            {
                target = TimeSpan.Zero;
            }

            if (duration > TimeSpan.Zero && target > duration)
            {
                target = duration;
            }

            if (wasPlaying)
            {
                StartPlayback(target);
                return;
            }

            lock (_sync)
            {
                _basePosition = target;
                _playbackClock.Reset();
                _state = FfmpegPlaybackState.Paused;
                _lastError = null;
                _generation++;
            }

            CancelDecoders();
            // Started without awaiting; the preview task swallows its own errors. It is tagged
            // with a generation so that any later state change makes it discard its frame.
            RenderPreviewAsync(file, target, _generation);
        }

        /// <summary>
        /// Unlike Close, keeps the file and media info, so a later Play restarts from zero. Calls
        /// after Dispose are ignored rather than throwing.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                return;
            }

            lock (_sync)
            {
                _basePosition = TimeSpan.Zero;
                _playbackClock.Reset();
                _state = FfmpegPlaybackState.Stopped;
                _lastError = null;
                _generation++;
            }

            CancelDecoders();
            _surface.ClearFrame();
        }

        /// <summary>
        /// File and media info are dropped only after CancelDecoders returns. If a process refuses
        /// to exit, the IOException propagates and those two fields keep their values.
        /// </summary>
        public void Close()
        {
            if (_disposed)
            {
                return;
            }

            lock (_sync)
            {
                _basePosition = TimeSpan.Zero;
                _playbackClock.Reset();
                _state = FfmpegPlaybackState.Stopped;
                _lastError = null;
                _generation++;
            }

            CancelDecoders(true);

            lock (_sync)
            {
                _currentFile = null;
                _mediaInfo = null;
            }

            _surface.ClearFrame();
        }

        /// <summary>
        /// Stops whatever runs now, then publishes, under one lock, the new state, base, clock,
        /// generation and token source that the tasks started below capture. Video, audio and the
        /// end monitor run independently. Without a known duration no monitor starts, and the video
        /// loop signals the end on EOF instead.
        /// </summary>
        private void StartPlayback(TimeSpan position)
        {
            string file;
            MediaInfo info;
            int localGeneration;
            CancellationToken token;

            CancelDecoders();

            lock (_sync)
            {
                if (_currentFile == null || _mediaInfo == null)
                {
                    return;
                }

                file = _currentFile;
                info = _mediaInfo;
                _basePosition = position;
                _lastError = null;
                _state = FfmpegPlaybackState.Playing;
                _playbackClock.Restart();
                _generation++;
                localGeneration = _generation;
                _decoderCancellation = new CancellationTokenSource();
                token = _decoderCancellation.Token;
            }

            // The decode size is fixed for this run from the current surface size; resizing takes
            // effect only on the next start or seek.
            Size targetSize = CalculateDecodeSize(info.Width, info.Height);
            Task.Run(() => VideoLoopAsync(
                file,
                info,
                targetSize,
                position,
                localGeneration,
                token),
                token);
            Task.Run(() => AudioLoopAsync(
                file,
                position,
                localGeneration,
                token),
                token);
            if (info.Duration > TimeSpan.Zero)
            {
                Task.Run(() => EndMonitorAsync(
                    info.Duration,
                    localGeneration,
                    token),
                    token);
            }
        }

        /// <summary>
        /// Decodes frames from position and shows them at the file's frame rate. The process is
        /// started and recorded inside the same _sync block as the generation check, so a
        /// concurrent CancelDecoders either finds the process to kill or this task sees the
        /// cancelled token or new generation and never starts it.
        /// </summary>
        private async Task VideoLoopAsync(
            string file,
            MediaInfo info,
            Size targetSize,
            TimeSpan position,
            int localGeneration,
            CancellationToken token)
        {
            Process process = null;

            try
            {
                lock (_sync)
                {
                    if (localGeneration != _generation || token.IsCancellationRequested)
                    {
                        return;
                    }

                    process = StartVideoProcess(file, position, targetSize.Width, targetSize.Height);
                    _videoProcess = process;
                }

                Stream stdout = process.StandardOutput.BaseStream;
                // Three bytes per BGR24 pixel; for example 640x360 gives 691200 bytes per frame.
                // "checked" turns an overflowing size into an exception, which ends in SetFailed.
                int frameSize = checked(targetSize.Width * targetSize.Height * 3);
                byte[] frameBuffer = new byte[frameSize];
                // Probed rates outside the range 0.1 to 300 fps are replaced by 25 fps for pacing.
                double fps = info.FrameRate > 0.1 && info.FrameRate < 300 ? info.FrameRate : 25.0;
                long frameIndex = 0;
                Stopwatch frameClock = Stopwatch.StartNew();

                while (!token.IsCancellationRequested)
                {
                    bool read = await ReadExactlyAsync(stdout, frameBuffer, token).ConfigureAwait(false);
                    if (!read)
                    {
                        break;
                    }

                    // Frame n is due n/fps seconds after the loop began. At 25 fps frame 50 is due
                    // at 2.0 s, so with the clock at 1.9 s the loop waits 0.1 s; waits under 2 ms
                    // are skipped.
                    double expectedSeconds = frameIndex / fps;
                    double delay = expectedSeconds - frameClock.Elapsed.TotalSeconds;

                    if (delay > 0.002)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delay), token).ConfigureAwait(false);
                    }

                    // When 100 ms or more behind, only every fourth frame is drawn while the rest
                    // are still read, letting decoding catch up. Frame 50 at 2.15 s has a lag of
                    // 0.15 s and 50 % 4 is 2, so it is not drawn.
                    double lag = frameClock.Elapsed.TotalSeconds - expectedSeconds;
                    if (lag < 0.10 || frameIndex % 4 == 0)
                    {
                        _surface.SetFrame(frameBuffer, targetSize.Width, targetSize.Height);
                    }

                    frameIndex++;
                }

                // EOF without cancellation means ffmpeg finished. A nonzero exit marks the run
                // Failed. A clean exit ends the run here only when the duration is unknown; with a
                // known duration EndMonitorAsync decides the end by the clock.
                if (!token.IsCancellationRequested)
                {
                    try
                    {
                        await WaitForProcessExitAsync(process, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    if (process.ExitCode != 0)
                    {
                        SetFailed(localGeneration, "ffmpeg завершился с кодом " + process.ExitCode + " при декодировании видео.");
                    }
                    else if (info.Duration <= TimeSpan.Zero)
                    {
                        SetEnded(localGeneration);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors raised after cancellation come from the teardown itself (killed pipes)
                // and are not reported.
                if (!token.IsCancellationRequested)
                {
                    SetFailed(localGeneration, ex.Message);
                }
            }
            finally
            {
                // The field is cleared only if it still refers to this process, because a newer
                // start may already have stored its own. Killing and disposing under
                // _decoderShutdownLock keeps CancelDecoders from touching a process that is being
                // disposed here.
                if (process != null)
                {
                    lock (_decoderShutdownLock)
                    {
                        lock (_sync)
                        {
                            if (ReferenceEquals(_videoProcess, process))
                            {
                                _videoProcess = null;
                            }
                        }

                        TryKill(process);
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Streams PCM from position through a new waveOut device. Unlike the video loop, any
        /// failure here, including an unopenable device or a missing track, only silences audio and
        /// never changes player state.
        /// </summary>
        private async Task AudioLoopAsync(
            string file,
            TimeSpan position,
            int localGeneration,
            CancellationToken token)
        {
            Process process = null;
            WaveOutStreamer waveOut = null;

            try
            {
                lock (_sync)
                {
                    if (localGeneration != _generation || token.IsCancellationRequested)
                    {
                        return;
                    }

                    process = StartAudioProcess(file, position);
                    _audioProcess = process;
                }

                // These parameters must match the PCM format requested in StartAudioProcess (44100
                // Hz, 2 channels, 16-bit).
                waveOut = new WaveOutStreamer(44100, 2, 16);
                waveOut.SetVolume(Volume);

                // The streamer is published only if this run is still current, so the Volume
                // setter and CancelDecoders never reach a streamer from a stale run.
                lock (_sync)
                {
                    if (localGeneration == _generation)
                    {
                        _activeWaveOut = waveOut;
                    }
                }

                // Returns on end of stream, on cancellation, or after Stop resets the device.
                await waveOut.PlayAsync(process.StandardOutput.BaseStream, token).ConfigureAwait(false);

                if (!token.IsCancellationRequested)
                {
                    try
                    {
                        await WaitForProcessExitAsync(process, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Видео может быть без звука или содержать неподдерживаемую аудиодорожку.
            }
            finally
            {
                // The streamer is disposed before the process is killed, and each field is cleared
                // only if it still points at this run's object.
                lock (_decoderShutdownLock)
                {
                    if (waveOut != null)
                    {
                        lock (_sync)
                        {
                            if (ReferenceEquals(_activeWaveOut, waveOut))
                            {
                                _activeWaveOut = null;
                            }
                        }

                        waveOut.Dispose();
                    }

                    if (process != null)
                    {
                        lock (_sync)
                        {
                            if (ReferenceEquals(_audioProcess, process))
                            {
                                _audioProcess = null;
                            }
                        }

                        TryKill(process);
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms and stops as soon as the generation changes or the state leaves
        /// Playing. The end is declared once the clock-based position is within 50 ms of the
        /// duration; for a 10 s file that is at 9.95 s, regardless of how far decoding has actually
        /// got.
        /// </summary>
        private async Task EndMonitorAsync(
            TimeSpan duration,
            int localGeneration,
            CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(100, token).ConfigureAwait(false);

                    TimeSpan position;
                    FfmpegPlaybackState currentState;

                    lock (_sync)
                    {
                        if (localGeneration != _generation)
                        {
                            return;
                        }

                        position = GetPositionLocked();
                        currentState = _state;
                    }

                    if (currentState != FfmpegPlaybackState.Playing)
                    {
                        return;
                    }

                    if (position >= duration - TimeSpan.FromMilliseconds(50))
                    {
                        SetEnded(localGeneration);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Decodes exactly one frame at position with the same scaling as playback. The start is
        /// guarded by the generation under _sync like the loops. The read has no token: a newer
        /// operation stops it by having CancelDecoders kill the tracked process, which ends the
        /// pipe.
        /// </summary>
        private async Task RenderPreviewAsync(string file, TimeSpan position, int localGeneration)
        {
            MediaInfo info;
            lock (_sync)
            {
                info = _mediaInfo;
            }

            if (info == null)
            {
                return;
            }

            Process process = null;

            try
            {
                Size targetSize = CalculateDecodeSize(info.Width, info.Height);
                ProcessStartInfo startInfo = CreateFfmpegStartInfo();
                AddSeekArgument(startInfo, position);
                AddArgument(startInfo, "-i");
                AddArgument(startInfo, file);
                AddArgument(startInfo, "-map");
                AddArgument(startInfo, "0:v:0");
                AddArgument(startInfo, "-an");
                AddArgument(startInfo, "-sn");
                AddArgument(startInfo, "-dn");
                AddArgument(startInfo, "-frames:v");
                AddArgument(startInfo, "1");
                AddArgument(startInfo, "-vf");
                AddArgument(startInfo, "scale=" + targetSize.Width + ":" + targetSize.Height + ":flags=fast_bilinear");
                AddArgument(startInfo, "-pix_fmt");
                AddArgument(startInfo, "bgr24");
                AddArgument(startInfo, "-f");
                AddArgument(startInfo, "rawvideo");
                AddArgument(startInfo, "pipe:1");

                lock (_sync)
                {
                    // A seek or other change that happened before the process start prevents it
                    // from starting at all.
                    if (localGeneration != _generation)
                    {
                        return;
                    }

                    process = Process.Start(startInfo);
                    if (process == null)
                    {
                        throw new InvalidOperationException("Не удалось запустить ffmpeg.exe.");
                    }

                    _previewProcess = process;
                }

                int frameSize = checked(targetSize.Width * targetSize.Height * 3);
                byte[] frameBuffer = new byte[frameSize];
                bool read = await ReadExactlyAsync(
                    process.StandardOutput.BaseStream,
                    frameBuffer,
                    CancellationToken.None).ConfigureAwait(false);

                // Checked again after the read, so a frame from an outdated seek is never drawn
                // over a newer one.
                lock (_sync)
                {
                    if (localGeneration != _generation)
                    {
                        return;
                    }
                }

                if (read)
                {
                    _surface.SetFrame(frameBuffer, targetSize.Width, targetSize.Height);
                }
            }
            catch (Exception)
            {
                // Предпросмотр не является критичным; пользователь уже может продолжить работу.
            }
            finally
            {
                if (process != null)
                {
                    lock (_decoderShutdownLock)
                    {
                        lock (_sync)
                        {
                            if (ReferenceEquals(_previewProcess, process))
                            {
                                _previewProcess = null;
                            }
                        }

                        TryKill(process);
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// "-ss" before "-i" seeks the input before decoding. Only the first video stream is kept,
        /// audio, subtitles and data are dropped, and the frame is scaled to width x height and
        /// written as raw BGR24 to stdout. It is called while _sync is held.
        /// </summary>
        private Process StartVideoProcess(
            string file,
            TimeSpan position,
            int width,
            int height)
        {
            ProcessStartInfo startInfo = CreateFfmpegStartInfo();
            AddSeekArgument(startInfo, position);
            AddArgument(startInfo, "-i");
            AddArgument(startInfo, file);
            AddArgument(startInfo, "-map");
            AddArgument(startInfo, "0:v:0");
            AddArgument(startInfo, "-an");
            AddArgument(startInfo, "-sn");
            AddArgument(startInfo, "-dn");
            AddArgument(startInfo, "-vf");
            AddArgument(startInfo, "scale=" + width + ":" + height + ":flags=fast_bilinear");
            AddArgument(startInfo, "-pix_fmt");
            AddArgument(startInfo, "bgr24");
            AddArgument(startInfo, "-f");
            AddArgument(startInfo, "rawvideo");
            AddArgument(startInfo, "pipe:1");

            return Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить ffmpeg.exe.");
        }

        /// <summary>
        /// Decodes only the first audio stream to interleaved signed 16-bit little-endian PCM at
        /// 44100 Hz stereo on stdout. The trailing "?" in the map marks the stream as optional for
        /// ffmpeg.
        /// </summary>
        private Process StartAudioProcess(string file, TimeSpan position)
        {
            ProcessStartInfo startInfo = CreateFfmpegStartInfo();
            AddSeekArgument(startInfo, position);
            AddArgument(startInfo, "-i");
            AddArgument(startInfo, file);
            AddArgument(startInfo, "-map");
            AddArgument(startInfo, "0:a:0?");
            AddArgument(startInfo, "-vn");
            AddArgument(startInfo, "-sn");
            AddArgument(startInfo, "-dn");
            AddArgument(startInfo, "-acodec");
            AddArgument(startInfo, "pcm_s16le");
            AddArgument(startInfo, "-ar");
            AddArgument(startInfo, "44100");
            AddArgument(startInfo, "-ac");
            AddArgument(startInfo, "2");
            AddArgument(startInfo, "-f");
            AddArgument(startInfo, "s16le");
            AddArgument(startInfo, "pipe:1");

            return Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить ffmpeg.exe.");
        }

        /// <summary>
        /// Shared base for every ffmpeg run: no banner, quiet logging and "-nostdin" so ffmpeg does
        /// not read console input. Only stdout is redirected, and it carries the decoded data.
        /// </summary>
        private ProcessStartInfo CreateFfmpegStartInfo()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _ffmpegExecutablePath;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = false;
            AddArgument(psi, "-hide_banner");
            AddArgument(psi, "-loglevel");
            AddArgument(psi, "quiet");
            AddArgument(psi, "-nostdin");
            return psi;
        }

        /// <summary>
        /// Positions at or below zero add nothing. The invariant format always uses a dot and at
        /// most three decimals, so 83.4567 s becomes "83.457" and 12 s becomes "12".
        /// </summary>
        private static void AddSeekArgument(ProcessStartInfo psi, TimeSpan position)
        {
            if (position <= TimeSpan.Zero)
            {
                return;
            }

            AddArgument(psi, "-ss");
            AddArgument(psi, position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Joins arguments with a single space, quoting each one as needed.
        /// </summary>
        private static void AddArgument(ProcessStartInfo psi, string argument)
        {
            if (psi.Arguments.Length > 0)
            {
                psi.Arguments += " ";
            }

            psi.Arguments += QuoteCommandLineArgument(argument);
        }

        /// <summary>
        /// Applies the usual Windows command-line quoting rules. Backslashes stay literal unless
        /// they precede a quote: before a quote they are doubled plus one escape, and at the end
        /// they are doubled because the closing quote follows. For example a"b becomes "a\"b",
        /// C:\My Dir\ becomes "C:\My Dir\\", and an empty string becomes "".
        /// </summary>
        private static string QuoteCommandLineArgument(string argument)
        {
            if (argument == null)
            {
                throw new ArgumentNullException("argument");
            }

            // Backslashes alone do not force quoting, since without quotes they are taken
            // literally.
            if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            StringBuilder result = new StringBuilder();
            result.Append('"');

            int backslashCount = 0;
            foreach (char ch in argument)
            {
                if (ch == '\\')
                {
                    backslashCount++;
                    continue;
                }

                if (ch == '"')
                {
                    result.Append('\\', backslashCount * 2 + 1);
                    result.Append('"');
                    backslashCount = 0;
                    continue;
                }

                result.Append('\\', backslashCount);
                backslashCount = 0;
                result.Append(ch);
            }

            result.Append('\\', backslashCount * 2);
            result.Append('"');
            return result.ToString();
        }

        /// <summary>
        /// Runs ffprobe on the first video stream and reads key=value lines for width, height,
        /// average frame rate, stream duration and format duration. Both pipes are read
        /// asynchronously from before the wait, so a full pipe cannot block ffprobe. A nonzero exit
        /// throws with ffprobe's error text, or the exit code if that text is empty.
        /// </summary>
        private MediaInfo Probe(string file)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _ffprobeExecutablePath;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            AddArgument(psi, "-v");
            AddArgument(psi, "error");
            AddArgument(psi, "-select_streams");
            AddArgument(psi, "v:0");
            AddArgument(psi, "-show_entries");
            AddArgument(psi, "stream=width,height,avg_frame_rate,duration:format=duration");
            AddArgument(psi, "-of");
            AddArgument(psi, "default=noprint_wrappers=1:nokey=0");
            AddArgument(psi, file);

            Process process = Process.Start(psi);
            if (process == null)
            {
                throw new InvalidOperationException("Не удалось запустить ffprobe.exe.");
            }

            using (process)
            {
                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                // After 15 seconds the probe is killed and the open fails with a timeout.
                if (!process.WaitForExit(15000))
                {
                    TryKill(process);
                    throw new TimeoutException("ffprobe слишком долго анализировал видео.");
                }

                Task.WaitAll(stdoutTask, stderrTask);
                string stdout = stdoutTask.Result;
                string stderr = stderrTask.Result.Trim();

                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? "ffprobe завершился с кодом " + process.ExitCode + "." : stderr);
                }

                int width = 0;
                int height = 0;
                double rate = 0;
                double duration = 0;
                // Lines without "=" or starting with it are skipped, and unknown keys are ignored.
                // A width or height that fails to parse leaves 0.
                string[] lines = stdout.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string rawLine in lines)
                {
                    int equals = rawLine.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }

                    string key = rawLine.Substring(0, equals).Trim();
                    string value = rawLine.Substring(equals + 1).Trim();

                    switch (key)
                    {
                        case "width":
                            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out width);
                            break;
                        case "height":
                            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out height);
                            break;
                        case "avg_frame_rate":
                            rate = ParseRate(value);
                            break;
                        // Stream and format durations share the key "duration", so the larger
                        // wins; 9.98 and 10.04 give 10.04. Values such as "N/A" parse as 0 and
                        // never win.
                        case "duration":
                            double parsed = ParseDouble(value);
                            if (parsed > duration)
                            {
                                duration = parsed;
                            }
                            break;
                    }
                }

                // Positive dimensions are required here, which also keeps the divisions in
                // CalculateDecodeSize away from zero.
                if (width <= 0 || height <= 0)
                {
                    throw new InvalidOperationException("В файле не найден корректный видеопоток.");
                }

                if (rate <= 0 || double.IsNaN(rate) || double.IsInfinity(rate))
                {
                    rate = 25.0;
                }

                // Zero stands for unknown duration. Position is then not clamped at the top, and
                // only the video loop's EOF can end playback.
                TimeSpan mediaDuration = duration > 0 && !double.IsNaN(duration) && !double.IsInfinity(duration) ?
                    TimeSpan.FromSeconds(duration) :
                    TimeSpan.Zero;

                return new MediaInfo(width, height, rate, mediaDuration);
            }
        }

        /// <summary>
        /// Fits the source inside the surface without upscaling, treating the surface as at least
        /// 320x180, then rounds each side down to an even number of at least 2. A 1280x720 source
        /// on a 640x480 surface gives scale min(0.5, 0.667) = 0.5 and 640x360; a 1000x563 source on
        /// a larger surface keeps scale 1 and becomes 1000x562.
        /// </summary>
        private Size CalculateDecodeSize(int sourceWidth, int sourceHeight)
        {
            int maxWidth = Math.Max(320, _surface.ClientSize.Width);
            int maxHeight = Math.Max(180, _surface.ClientSize.Height);

            double scale = Math.Min(
                1.0,
                Math.Min(
                    maxWidth / (double)sourceWidth,
                    maxHeight / (double)sourceHeight));

            int width = Math.Max(2, (int)Math.Floor(sourceWidth * scale));
            int height = Math.Max(2, (int)Math.Floor(sourceHeight * scale));

            if ((width & 1) != 0)
            {
                width--;
            }

            if ((height & 1) != 0)
            {
                height--;
            }

            return new Size(Math.Max(2, width), Math.Max(2, height));
        }

        /// <summary>
        /// "30000/1001" gives about 29.97 and "25" gives 25. A zero denominator such as "0/0" falls
        /// through to plain parsing, which fails and returns 0; Probe then uses 25.
        /// </summary>
        private static double ParseRate(string rate)
        {
            if (string.IsNullOrWhiteSpace(rate))
            {
                return 0;
            }

            string[] parts = rate.Split('/');
            double numerator;
            double denominator;

            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out numerator) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator) &&
                Math.Abs(denominator) > double.Epsilon)
            {
                return numerator / denominator;
            }

            return ParseDouble(rate);
        }

        private static double ParseDouble(string text)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than requested. It returns false
        /// when the stream ends before the buffer is full, so a trailing partial frame is
        /// discarded, and true once the buffer holds a whole frame.
        /// </summary>
        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
        {
            int offset = 0;

            while (offset < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, token).ConfigureAwait(false);
                if (read == 0)
                {
                    return false;
                }

                offset += read;
            }

            return true;
        }

        /// <summary>
        /// Completes when the process exits and throws a cancellation exception when the token
        /// fires; callers catch it. HasExited is checked again after subscribing, so an exit
        /// between the first check and the subscription still completes the wait. The handler is
        /// always detached.
        /// </summary>
        private static async Task WaitForProcessExitAsync(Process process, CancellationToken token)
        {
            if (process.HasExited)
            {
                return;
            }

            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            EventHandler exitedHandler = delegate
            {
                completion.TrySetResult(true);
            };

            process.EnableRaisingEvents = true;
            process.Exited += exitedHandler;

            try
            {
                if (process.HasExited)
                {
                    completion.TrySetResult(true);
                }

                using (CancellationTokenRegistration registration = token.Register(delegate
                    {
                        completion.TrySetCanceled();
                    }))
                {
                    await completion.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                process.Exited -= exitedHandler;
            }
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        /// <summary>
        /// The caller must hold _sync. Elapsed clock time counts only while Playing, and the result
        /// is clamped to zero and, when known, to the duration.
        /// </summary>
        private TimeSpan GetPositionLocked()
        {
            TimeSpan result = _basePosition;
            if (_state == FfmpegPlaybackState.Playing)
            {
                result += _playbackClock.Elapsed;
            }

            TimeSpan duration = _mediaInfo == null ? TimeSpan.Zero : _mediaInfo.Duration;
            if (duration > TimeSpan.Zero && result > duration)
            {
                result = duration;
            }

            return result < TimeSpan.Zero ? TimeSpan.Zero : result;
        }

        /// <summary>
        /// Ignored for stale generations or when not Playing. The position is pinned to the
        /// duration, or to the current position if the duration is unknown; Play later sees this
        /// and restarts at zero. Cancellation does not throw here because the caller is a
        /// background task.
        /// </summary>
        private void SetEnded(int localGeneration)
        {
            lock (_sync)
            {
                if (localGeneration != _generation)
                {
                    return;
                }

                if (_state != FfmpegPlaybackState.Playing)
                {
                    return;
                }

                TimeSpan duration = _mediaInfo == null ? GetPositionLocked() : _mediaInfo.Duration;
                _basePosition = duration > TimeSpan.Zero ? duration : GetPositionLocked();
                _playbackClock.Reset();
                _state = FfmpegPlaybackState.Ended;
                _generation++;
            }

            CancelDecoders(false);
        }

        /// <summary>
        /// Freezes the position where decoding failed and stores the message for LastError. Like
        /// SetEnded, a stale generation makes this a no-op.
        /// </summary>
        private void SetFailed(int localGeneration, string error)
        {
            lock (_sync)
            {
                if (localGeneration != _generation)
                {
                    return;
                }

                _basePosition = GetPositionLocked();
                _playbackClock.Reset();
                _lastError = error;
                _state = FfmpegPlaybackState.Failed;
                _generation++;
            }

            CancelDecoders(false);
        }

        /// <summary>
        /// The default form throws when a process will not exit, so public operations fail visibly.
        /// </summary>
        private void CancelDecoders()
        {
            CancelDecoders(true);
        }

        /// <summary>
        /// Snapshots the shared handles, cancels the token, stops the waveOut device so PlayAsync
        /// unwinds, then kills and waits for video, audio and preview processes. A field is cleared
        /// only if it still holds the snapshot and that process stopped, so a process that survives
        /// stays tracked and a later call tries again. Failures are collected and thrown as one
        /// IOException only when throwOnFailure is set.
        /// </summary>
        private void CancelDecoders(bool throwOnFailure)
        {
            lock (_decoderShutdownLock)
            {
                CancellationTokenSource cancellation;
                Process videoProcess;
                Process audioProcess;
                Process previewProcess;
                WaveOutStreamer waveOut;

                lock (_sync)
                {
                    cancellation = _decoderCancellation;
                    videoProcess = _videoProcess;
                    audioProcess = _audioProcess;
                    previewProcess = _previewProcess;
                    waveOut = _activeWaveOut;
                }

                try
                {
                    // Disposal races with other callers are tolerated by ignoring
                    // ObjectDisposedException.
                    if (cancellation != null)
                    {
                        cancellation.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                }

                if (waveOut != null)
                {
                    waveOut.Stop();
                }

                List<string> stopFailures = new List<string>();
                string failure;
                bool videoStopped = TryKillAndWait(videoProcess, out failure);
                if (!videoStopped)
                {
                    stopFailures.Add("видеодекодер: " + failure);
                }

                bool audioStopped = TryKillAndWait(audioProcess, out failure);
                if (!audioStopped)
                {
                    stopFailures.Add("аудиодекодер: " + failure);
                }

                bool previewStopped = TryKillAndWait(previewProcess, out failure);
                if (!previewStopped)
                {
                    stopFailures.Add("предпросмотр: " + failure);
                }

                lock (_sync)
                {
                    if (ReferenceEquals(_decoderCancellation, cancellation))
                    {
                        _decoderCancellation = null;
                    }

                    if (videoStopped && ReferenceEquals(_videoProcess, videoProcess))
                    {
                        _videoProcess = null;
                    }

                    if (audioStopped && ReferenceEquals(_audioProcess, audioProcess))
                    {
                        _audioProcess = null;
                    }

                    if (previewStopped && ReferenceEquals(_previewProcess, previewProcess))
                    {
                        _previewProcess = null;
                    }

                    if (ReferenceEquals(_activeWaveOut, waveOut))
                    {
                        _activeWaveOut = null;
                    }
                }

                if (cancellation != null)
                {
                    cancellation.Dispose();
                }

                if (stopFailures.Count > 0)
                {
                    string message =
                        "FFmpeg не освободил текущий видеофайл. " +
                        string.Join("; ", stopFailures.ToArray());

                    if (throwOnFailure)
                    {
                        throw new IOException(message);
                    }
                }
            }
        }

        /// <summary>
        /// Same as TryKillAndWait, but without reporting whether the process actually went away.
        /// </summary>
        private static void TryKill(Process process)
        {
            string ignored;
            TryKillAndWait(process, out ignored);
        }

        /// <summary>
        /// Returns true for null, for a process that exits within 5 seconds of Kill, and for an
        /// InvalidOperationException whose process proves to have exited anyway. Every other
        /// outcome returns false with a message.
        /// </summary>
        private static bool TryKillAndWait(Process process, out string failure)
        {
            failure = null;

            if (process == null)
            {
                return true;
            }

            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }

                if (!process.WaitForExit(5000))
                {
                    failure = "процесс не завершился за 5 секунд";
                    return false;
                }

                return true;
            }
            catch (InvalidOperationException ex)
            {
                bool exited;

                try
                {
                    exited = process.HasExited;
                }
                catch
                {
                    exited = false;
                }

                if (exited)
                {
                    return true;
                }

                failure = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// The flag is set first, so Stop and Close become no-ops and other public calls throw.
        /// Teardown never throws here even if a process refuses to exit.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CancelDecoders(false);
            _surface.ClearFrame();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Immutable probe result; the player replaces the whole object rather than changing
        /// fields.
        /// </summary>
        private sealed class MediaInfo
        {
            public readonly int Width;
            public readonly int Height;
            public readonly double FrameRate;
            public readonly TimeSpan Duration;

            public MediaInfo(int width, int height, double frameRate, TimeSpan duration)
            {
                Width = width;
                Height = height;
                FrameRate = frameRate;
                Duration = duration;
            }
        }

        /// <summary>
        /// Streams PCM to a winmm waveOut device. Each chunk is copied into unmanaged memory,
        /// prepared and written, and at most four chunks are in flight; completion is detected by
        /// polling the header flags. _waveLock guards the handle against Stop and Dispose calls
        /// from other threads.
        /// </summary>
        private sealed class WaveOutStreamer : IDisposable
        {
            private const uint WaveMapper = 0xFFFFFFFF;
            private const uint CallbackNull = 0x00000000;
            private const uint WhdrDone = 0x00000001;
            private const int MmSysErrNoError = 0;
            /// <summary>
            /// Four 64 KiB buffers hold 262144 bytes, about 1.49 s of 44.1 kHz stereo 16-bit audio
            /// (176400 bytes per second).
            /// </summary>
            private const int MaxQueuedBuffers = 4;
            private const int BufferSize = 65536;

            private readonly WaveFormatEx _format;
            private readonly object _waveLock = new object();
            private IntPtr _handle;
            private bool _stopped;
            private bool _disposed;

            /// <summary>
            /// Builds an integer PCM format (tag 1). For 2 channels at 16 bits, BlockAlign is 4 and
            /// AvgBytesPerSec is 44100 * 4 = 176400. No callback is registered, and a failed open
            /// throws.
            /// </summary>
            public WaveOutStreamer(int sampleRate, short channels, short bitsPerSample)
            {
                _format = new WaveFormatEx();
                _format.FormatTag = 1;
                _format.Channels = (ushort)channels;
                _format.SamplesPerSec = (uint)sampleRate;
                _format.BitsPerSample = (ushort)bitsPerSample;
                _format.BlockAlign = (ushort)(channels * bitsPerSample / 8);
                _format.AvgBytesPerSec = (uint)(sampleRate * channels * bitsPerSample / 8);
                _format.Size = 0;

                int result = waveOutOpen(out _handle, WaveMapper, ref _format, IntPtr.Zero, IntPtr.Zero, CallbackNull);
                if (result != MmSysErrNoError)
                {
                    throw new InvalidOperationException("waveOutOpen вернул код " + result + ".");
                }
            }

            /// <summary>
            /// Maps 0 to 100 percent onto 0 to 0xFFFF and puts the same level in the low word
            /// (left) and high word (right). 50 percent gives Math.Round(32767.5) = 32768, so the
            /// value is 0x80008000. A closed device is skipped.
            /// </summary>
            public void SetVolume(int percent)
            {
                int normalized = Clamp(percent, 0, 100);
                uint channelVolume = (uint)Math.Round(0xFFFF * (normalized / 100.0));
                uint value = channelVolume | (channelVolume << 16);

                lock (_waveLock)
                {
                    if (_handle != IntPtr.Zero)
                    {
                        waveOutSetVolume(_handle, value);
                    }
                }
            }

            /// <summary>
            /// Blocks before reading more once four buffers are queued, which limits how far
            /// ffmpeg's pipe is drained ahead of the device. After EOF it waits for the remaining
            /// buffers so the tail is heard. The finally resets the device so that any
            /// still-pending buffers are returned before they are unprepared and freed.
            /// </summary>
            public async Task PlayAsync(Stream pcmStream, CancellationToken token)
            {
                Queue<WaveBuffer> queued = new Queue<WaveBuffer>();
                byte[] readBuffer = new byte[BufferSize];

                try
                {
                    while (!token.IsCancellationRequested && !_stopped)
                    {
                        while (queued.Count >= MaxQueuedBuffers)
                        {
                            // The oldest buffer leaves the queue only once the device is done
                            // with it; on cancellation the finally below frees it after the reset.
                            WaveBuffer oldest = queued.Peek();
                            await WaitForDoneAsync(oldest, token).ConfigureAwait(false);
                            ReleaseBuffer(queued.Dequeue());
                        }

                        int read = await pcmStream.ReadAsync(readBuffer, 0, readBuffer.Length, token).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            break;
                        }

                        queued.Enqueue(QueueBuffer(readBuffer, read));
                    }

                    while (queued.Count > 0 && !token.IsCancellationRequested && !_stopped)
                    {
                        WaveBuffer oldest = queued.Peek();
                        await WaitForDoneAsync(oldest, token).ConfigureAwait(false);
                        ReleaseBuffer(queued.Dequeue());
                    }
                }
                finally
                {
                    lock (_waveLock)
                    {
                        if (_handle != IntPtr.Zero)
                        {
                            waveOutReset(_handle);
                        }
                    }

                    while (queued.Count > 0)
                    {
                        ReleaseBuffer(queued.Dequeue());
                    }
                }
            }

            /// <summary>
            /// May be called from another thread. The flag ends the read loops, and the reset marks
            /// pending buffers done so polling in WaitForDoneAsync can finish.
            /// </summary>
            public void Stop()
            {
                _stopped = true;

                lock (_waveLock)
                {
                    if (_handle != IntPtr.Zero)
                    {
                        waveOutReset(_handle);
                    }
                }
            }

            /// <summary>
            /// The data is copied out of the managed buffer because the device reads it
            /// asynchronously while readBuffer is reused. The header also lives in unmanaged memory
            /// so its address stays fixed while the device updates its Flags. If preparing or
            /// writing fails, both blocks are freed before throwing.
            /// </summary>
            private WaveBuffer QueueBuffer(byte[] source, int count)
            {
                IntPtr data = Marshal.AllocHGlobal(count);
                Marshal.Copy(source, 0, data, count);

                WaveHeader header = new WaveHeader();
                header.Data = data;
                header.BufferLength = (uint)count;
                header.BytesRecorded = 0;
                header.User = UIntPtr.Zero;
                header.Flags = 0;
                header.Loops = 0;
                header.Next = IntPtr.Zero;
                header.Reserved = UIntPtr.Zero;

                int headerSize = Marshal.SizeOf(typeof(WaveHeader));
                IntPtr headerPtr = Marshal.AllocHGlobal(headerSize);
                Marshal.StructureToPtr(header, headerPtr, false);

                lock (_waveLock)
                {
                    if (_handle == IntPtr.Zero)
                    {
                        throw new ObjectDisposedException("WaveOutStreamer");
                    }

                    int prepareResult = waveOutPrepareHeader(_handle, headerPtr, (uint)headerSize);
                    if (prepareResult != MmSysErrNoError)
                    {
                        Marshal.FreeHGlobal(headerPtr);
                        Marshal.FreeHGlobal(data);
                        throw new InvalidOperationException("waveOutPrepareHeader вернул код " + prepareResult + ".");
                    }

                    int writeResult = waveOutWrite(_handle, headerPtr, (uint)headerSize);
                    if (writeResult != MmSysErrNoError)
                    {
                        lock (_waveLock)
                        {
                            if (_handle != IntPtr.Zero)
                            {
                                waveOutUnprepareHeader(_handle, headerPtr, (uint)headerSize);
                            }
                        }

                        Marshal.FreeHGlobal(headerPtr);
                        Marshal.FreeHGlobal(data);
                        throw new InvalidOperationException("waveOutWrite вернул код " + writeResult + ".");
                    }
                }

                return new WaveBuffer(data, headerPtr, headerSize);
            }

            /// <summary>
            /// Reads the header back every 10 ms until the device sets the done flag, and throws
            /// once the token is cancelled.
            /// </summary>
            private static async Task WaitForDoneAsync(WaveBuffer buffer, CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    WaveHeader header = Marshal.PtrToStructure<WaveHeader>(buffer.HeaderPtr);
                    if ((header.Flags & WhdrDone) != 0)
                    {
                        return;
                    }

                    await Task.Delay(10, token).ConfigureAwait(false);
                }

                token.ThrowIfCancellationRequested();
            }

            /// <summary>
            /// Unprepares only while the device is open; after Dispose only the two memory blocks
            /// are freed.
            /// </summary>
            private void ReleaseBuffer(WaveBuffer buffer)
            {
                lock (_waveLock)
                {
                    if (_handle != IntPtr.Zero)
                    {
                        try
                        {
                            waveOutUnprepareHeader(_handle, buffer.HeaderPtr, (uint)buffer.HeaderSize);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                Marshal.FreeHGlobal(buffer.HeaderPtr);
                Marshal.FreeHGlobal(buffer.DataPtr);
            }

            /// <summary>
            /// Resets through Stop, then closes the device and zeroes the handle, which makes later
            /// handle operations skip the device.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                Stop();

                lock (_waveLock)
                {
                    if (_handle != IntPtr.Zero)
                    {
                        waveOutClose(_handle);
                        _handle = IntPtr.Zero;
                    }
                }
            }

            /// <summary>
            /// Keeps the two unmanaged blocks of one queued chunk together so they can be freed as
            /// a pair.
            /// </summary>
            private sealed class WaveBuffer
            {
                public readonly IntPtr DataPtr;
                public readonly IntPtr HeaderPtr;
                public readonly int HeaderSize;

                public WaveBuffer(IntPtr dataPtr, IntPtr headerPtr, int headerSize)
                {
                    DataPtr = dataPtr;
                    HeaderPtr = headerPtr;
                    HeaderSize = headerSize;
                }
            }

            /// <summary>
            /// Field order and 2-byte packing give the 18-byte layout of the native WAVEFORMATEX
            /// with no padding.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 2)]
            private struct WaveFormatEx
            {
                public ushort FormatTag;
                public ushort Channels;
                public uint SamplesPerSec;
                public uint AvgBytesPerSec;
                public ushort BlockAlign;
                public ushort BitsPerSample;
                public ushort Size;
            }

            /// <summary>
            /// Mirrors the native WAVEHDR. Default packing keeps the pointer fields aligned on both
            /// 32-bit and 64-bit processes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct WaveHeader
            {
                public IntPtr Data;
                public uint BufferLength;
                public uint BytesRecorded;
                public UIntPtr User;
                public uint Flags;
                public uint Loops;
                public IntPtr Next;
                public UIntPtr Reserved;
            }

            /// <summary>
            /// These winmm functions return an MMRESULT code, where zero means success.
            /// </summary>
            [DllImport("winmm.dll")]
            private static extern int waveOutOpen(
                out IntPtr waveOut,
                uint deviceId,
                ref WaveFormatEx format,
                IntPtr callback,
                IntPtr instance,
                uint flags);

            [DllImport("winmm.dll")]
            private static extern int waveOutPrepareHeader(IntPtr waveOut, IntPtr header, uint size);

            [DllImport("winmm.dll")]
            private static extern int waveOutUnprepareHeader(IntPtr waveOut, IntPtr header, uint size);

            [DllImport("winmm.dll")]
            private static extern int waveOutWrite(IntPtr waveOut, IntPtr header, uint size);

            [DllImport("winmm.dll")]
            private static extern int waveOutReset(IntPtr waveOut);

            [DllImport("winmm.dll")]
            private static extern int waveOutClose(IntPtr waveOut);

            [DllImport("winmm.dll")]
            private static extern int waveOutSetVolume(IntPtr waveOut, uint volume);
        }
    }
}
