/*
 * Runs a single window for sorting video files in one chosen folder into category subfolders, with
 * an embedded player for previewing each file. Choosing a folder loads a saved session from an XML
 * settings file in that folder, lists the supported videos in sorted order, and restores the
 * last-viewed file. Clicking a category button, or pressing its hotkey, releases the player, moves
 * the current file into that category's subfolder, and shows the next one. A 200 ms timer keeps
 * the seek bar and time label in step with the player. The same timer detects end-of-file and load
 * failures. Most state changes are written back to the settings file through a temporary file that
 * then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Vibe.VideoSorter
{
    /// <summary>
    /// The main window builds its whole interface in code and wires every event handler itself. It
    /// shares one list of video paths and one current index between navigation, playback, moving
    /// and session saving. An index of -1 means no video is current.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private const Boolean NoLink = false;
        private const String ProductTitle = "Vibe Video Sorter";
        private const String ProductVersion = "1.0";
        private const String SessionFileName = "Vibe Video Sorter.cfg";
        private const String AboutIconResourceName = "VibeSorter.AboutIcon";
        private const String ApplicationIconResourceName = "VibeSorter.ApplicationIcon";
        private const String PathPlaceholder = "Выберите папку с видео";
        private const String CategoryPlaceholder = "Введите название новой категории";
        private const String HotkeyPlaceholder = "Клавиша";
        private const Int32 DefaultCategoryRowHeight = 80;
        private const String ProgramSiteUrl = "https://author-site.example/vibe-video-sorter/index.html";
        private const String DonateUrl = "https://author-site.example/donate/index.html";

        /// <summary>
        /// Only files whose extension is in this set are listed when a folder is opened. The set
        /// ignores case, so ".MP4" matches ".mp4". A file with no extension gives an empty
        /// extension and is never listed.
        /// </summary>
        private static readonly HashSet<String> SupportedExtensions = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            ".3g2", ".3gp", ".amv", ".asf", ".avi", ".dav", ".divx", ".dv",
            ".f4v", ".flv", ".gif", ".h264", ".h265", ".hevc", ".m1v", ".m2t",
            ".m2ts", ".m2v", ".m4v", ".mjpeg", ".mjpg", ".mkv", ".mov", ".mp4",
            ".mpe", ".mpeg", ".mpg", ".mts", ".mxf", ".nut", ".nsv", ".ogm",
            ".ogv", ".qt", ".rm", ".rmvb", ".roq", ".ts", ".vob", ".webm",
            ".wmv", ".y4m"
        };

        /// <summary>
        /// Category buttons take their background colour from this array by position, modulo its 10
        /// entries, so the eleventh category reuses the first colour.
        /// </summary>
        private static readonly Color[] CategoryColors = new Color[]
        {
            Color.FromArgb(255, 204, 204), Color.FromArgb(204, 255, 204), Color.FromArgb(204, 204, 255),
            Color.FromArgb(255, 255, 204), Color.FromArgb(255, 204, 255), Color.FromArgb(204, 255, 255),
            Color.FromArgb(255, 224, 204), Color.FromArgb(224, 255, 204), Color.FromArgb(204, 224, 255),
            Color.FromArgb(255, 204, 224)
        };

        /// <summary>
        /// Maps a physical key code to a second character for that key. Hotkey lookup and hotkey
        /// conflict checks consult this table before the plain Latin letters and digits, so a
        /// category can be bound through either character of a key.
        /// </summary>
        private static readonly Dictionary<Keys, Char> RussianKeyboardMap = new Dictionary<Keys, Char>()
        {
            { Keys.Q, '\u0419' }, { Keys.W, '\u0426' }, { Keys.E, '\u0423' }, { Keys.R, '\u041A' },
            { Keys.T, '\u0415' }, { Keys.Y, '\u041D' }, { Keys.U, '\u0413' }, { Keys.I, '\u0428' },
            { Keys.O, '\u0429' }, { Keys.P, '\u0417' }, { Keys.A, '\u0424' }, { Keys.S, '\u042B' },
            { Keys.D, '\u0412' }, { Keys.F, '\u0410' }, { Keys.G, '\u041F' }, { Keys.H, '\u0420' },
            { Keys.J, '\u041E' }, { Keys.K, '\u041B' }, { Keys.L, '\u0414' }, { Keys.Z, '\u042F' },
            { Keys.X, '\u0427' }, { Keys.C, '\u0421' }, { Keys.V, '\u041C' }, { Keys.B, '\u0418' },
            { Keys.N, '\u0422' }, { Keys.M, '\u042C' }, { Keys.Oemtilde, '\u0401' }, { Keys.OemOpenBrackets, '\u0425' },
            { Keys.OemCloseBrackets, '\u042A' }, { Keys.OemSemicolon, '\u0416' }, { Keys.OemQuotes, '\u042D' }, { Keys.Oemcomma, '\u0411' },
            { Keys.OemPeriod, '\u042E' }
        };

        /// <summary>
        /// Holds one category's folder name and optional hotkey, where '\0' means no hotkey. It
        /// also holds the button that was created for the category.
        /// </summary>
        private sealed class CategoryDefinition
        {
            public CategoryDefinition(String name, Char hotkey)
            {
                this.Name = name;
                this.Hotkey = hotkey;
            }

            public String Name { get; private set; }

            public Char Hotkey { get; private set; }

            /// <summary>
            /// Assigned right after construction in TryAddCategory. Colour refresh, enabling and
            /// removal all reach the button through this property.
            /// </summary>
            public Button Button { get; set; }
        }

        /// <summary>
        /// Stored in a text box's Tag by ConfigurePlaceholder so the static placeholder helpers can
        /// recover the hint text and both fonts from the control alone.
        /// </summary>
        private sealed class PlaceholderInfo
        {
            public PlaceholderInfo(String text, Font normalFont, Font placeholderFont)
            {
                this.Text = text;
                this.NormalFont = normalFont;
                this.PlaceholderFont = placeholderFont;
            }

            public String Text { get; private set; }

            public Font NormalFont { get; private set; }

            public Font PlaceholderFont { get; private set; }
        }

        private readonly List<String> _videoFiles = new List<String>();
        private readonly List<CategoryDefinition> _categories = new List<CategoryDefinition>();
        /// <summary>
        /// Indexes categories by their exact hotkey character for ProcessCmdKey. It holds only
        /// categories that have a hotkey, and it is kept in step with _categories on add, delete
        /// and clear.
        /// </summary>
        private readonly Dictionary<Char, CategoryDefinition> _hotkeyCategories = new Dictionary<Char, CategoryDefinition>();
        /// <summary>
        /// Names of deleted categories, compared without regard to case. The set is loaded from and
        /// saved to the session file. A name is dropped from it when a category with that name is
        /// added again.
        /// </summary>
        private readonly HashSet<String> _excludedCategoryNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Drives PlaybackTimer_Tick, which polls the player for position, duration and state. The
        /// timer is started when a video is opened and stopped when the player is cleared, the list
        /// is empty, or the form closes.
        /// </summary>
        private readonly Timer _playbackTimer;
        private readonly FfmpegVideoPlayer _player;
        private readonly ToolTip _toolTip = new ToolTip();

        private TableLayoutPanel _mainLayout;
        private Panel _videoOuterPanel;
        private Panel _videoSurfacePanel;
        private VideoSurfaceControl _videoSurface;
        private Panel _playerControlsPanel;
        private Label _videoPlaceholder;
        private Button _playPauseButton;
        private TrackBar _seekBar;
        private Label _timeLabel;
        private Label _volumeLabel;
        private TrackBar _volumeBar;
        private FlowLayoutPanel _categoryFlowPanel;
        private Label _categoriesPlaceholder;
        private TextBox _pathTextBox;
        private TextBox _categoryTextBox;
        private TextBox _hotkeyTextBox;
        private Button _browseButton;
        private Button _addCategoryButton;
        private Button _previousButton;
        private Button _nextButton;
        private Label _fileNameLabel;
        private Label _counterLabel;
        /// <summary>
        /// An off-screen, focusable panel. Moving focus here takes it away from text boxes and
        /// track bars, so ProcessCmdKey sees a non-TextBox active control and handles arrows and
        /// category hotkeys.
        /// </summary>
        private Panel _focusPanel;

        private String _currentDirectory;
        private String _sessionFilePath;
        /// <summary>
        /// Position in _videoFiles of the video being shown, or -1 when there is none. Every reader
        /// checks it against the list bounds before indexing.
        /// </summary>
        private Int32 _currentIndex = -1;
        /// <summary>
        /// Measured once in the Shown handler. It is the smallest height the category row may
        /// shrink to, and it is at least DefaultCategoryRowHeight.
        /// </summary>
        private Int32 _minimumCategoryRowHeight;
        /// <summary>
        /// Vertical space in the category row that is not flow-panel client area, meaning borders,
        /// padding and the hint line. It is added to the button rows when the needed row height is
        /// computed.
        /// </summary>
        private Int32 _categoryLayoutOverhead;
        /// <summary>
        /// Reentrancy guard. Changing the row height resizes the flow panel, whose Resize handler
        /// calls UpdateCategoryRowHeight again.
        /// </summary>
        private Boolean _updatingCategoryHeight;
        /// <summary>
        /// True while MoveCurrentVideoToCategory is working. Navigation, play/pause, hotkeys, timer
        /// ticks and closing the form check it and back off.
        /// </summary>
        private Boolean _fileOperationInProgress;
        /// <summary>
        /// Suppresses repeated save-error message boxes until a save succeeds again or the session
        /// is reset.
        /// </summary>
        private Boolean _sessionSaveErrorShown;
        /// <summary>
        /// Set while the user holds the seek bar, so timer ticks do not overwrite the thumb
        /// position being dragged.
        /// </summary>
        private Boolean _isSeeking;
        /// <summary>
        /// Set while ShowCurrentVideo swaps files, so timer ticks that arrive during its message
        /// boxes skip the half-changed state.
        /// </summary>
        private Boolean _changingVideo;
        /// <summary>
        /// Set while a tick is handling a Failed or Ended state. Ticks that fire during the dialogs
        /// shown in that handling return at once instead of handling the same state again.
        /// </summary>
        private Boolean _handlingPlaybackState;
        /// <summary>
        /// False after a folder is opened, so the first video only shows the placeholder. The first
        /// press of Play sets it, and from then on ShowCurrentVideo opens each file in the player.
        /// </summary>
        private Boolean _autoPlayEnabled;
        private Boolean _resourcesDisposed;
        /// <summary>
        /// True when the opened folder has videos left to sort. BrowseButton_Click asks for
        /// confirmation before leaving the folder only when this is true.
        /// </summary>
        private Boolean _hasActiveSession;
        /// <summary>
        /// Path last passed to the player's Open. The timer compares it with the current list entry
        /// so a Failed or Ended state is acted on only for the file actually shown.
        /// </summary>
        private String _currentOpenedFile;
        /// <summary>
        /// Path whose end of playback has already been handled, so the timer advances once per file
        /// even though the player keeps reporting Ended.
        /// </summary>
        private String _handledEndedFile;
        /// <summary>
        /// Path whose load failure has already been reported. HandleVideoLoadFailure returns false
        /// for it at once instead of reporting it again.
        /// </summary>
        private String _handledFailedFile;

        /// <summary>
        /// The interface is built before the player is created, because the player takes the video
        /// surface control and the starting volume comes from the volume bar.
        /// </summary>
        public MainForm()
        {
            LoadApplicationIcon();
            BuildInterface();

            // The player is given a folder named "ffmpeg" next to the executable.
            String ffmpegDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
            _player = new FfmpegVideoPlayer(_videoSurface, ffmpegDirectory);
            _player.Volume = _volumeBar.Value;

            _playbackTimer = new Timer();
            // Polls five times a second. The seek bar and time label therefore lag real playback
            // by up to 200 ms.
            _playbackTimer.Interval = 200;
            _playbackTimer.Tick += PlaybackTimer_Tick;

            UpdateControlState();
            this.MinimumSize = new Size(800, 550);

            // Row heights are only final after the form has been laid out and scaled for DPI. That
            // is why the minimum category row height and the layout overhead are measured when the
            // form is first shown rather than in the constructor.
            this.Shown += delegate
            {
                Int32[] rowHeights = _mainLayout.GetRowHeights();
                // For example, if DPI scaling turned the designed 80 px row into 100 px, the
                // minimum becomes 100. The row then never shrinks below the scaled size.
                _minimumCategoryRowHeight = Math.Max(DefaultCategoryRowHeight, rowHeights[2]);
                _categoryLayoutOverhead = Math.Max(0, rowHeights[2] - _categoryFlowPanel.ClientSize.Height);
                ReturnFocusToMainPanel();
                UpdateCategoryRowHeight();
                UpdateCategoriesPlaceholder();
            };
        }

        /// <summary>
        /// Layout is suspended while the five rows are filled, so it runs once at ResumeLayout
        /// instead of after every control is added.
        /// </summary>
        private void BuildInterface()
        {
            this.SuspendLayout();
            this.Text = ProductTitle + " v" + ProductVersion;
            this.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            this.AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(900, 620);
            this.StartPosition = FormStartPosition.CenterScreen;

            _mainLayout = new TableLayoutPanel();
            _mainLayout.Dock = DockStyle.Fill;
            _mainLayout.ColumnCount = 1;
            _mainLayout.RowCount = 5;
            _mainLayout.BackColor = SystemColors.Control;
            _mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            // Rows from top to bottom are: folder picker (52 px), preview (takes the rest),
            // categories (80 px, later resized), category editor (58 px) and status bar (30 px).
            // Other methods reach the category row as index 2 of RowStyles and GetRowHeights, so
            // the rows must keep this order.
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52.0F));
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, DefaultCategoryRowHeight));
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58.0F));
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0F));
            this.Controls.Add(_mainLayout);

            // Placed at (-10, -10) with a 1×1 size, so the panel can take keyboard focus without
            // being visible.
            _focusPanel = new Panel();
            _focusPanel.Location = new Point(-10, -10);
            _focusPanel.Size = new Size(1, 1);
            _focusPanel.TabStop = true;
            this.Controls.Add(_focusPanel);

            BuildFolderPanel();
            BuildPreviewPanel();
            BuildCategoriesPanel();
            BuildCategoryEditor();
            BuildStatusBar();
            this.ResumeLayout(true);
        }

        /// <summary>
        /// The folder row holds a read-only path box that shows the chosen folder, or the
        /// placeholder hint, and the Browse button.
        /// </summary>
        private void BuildFolderPanel()
        {
            Panel folderPanel = new Panel();
            folderPanel.Dock = DockStyle.Fill;
            folderPanel.Padding = new Padding(12, 10, 12, 8);

            _pathTextBox = new TextBox();
            _pathTextBox.Location = new Point(12, 13);
            _pathTextBox.Size = new Size(700, 25);
            _pathTextBox.ReadOnly = true;
            _pathTextBox.TabStop = false;
            _pathTextBox.BackColor = Color.White;
            _pathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ConfigurePlaceholder(_pathTextBox, PathPlaceholder);

            _browseButton = new Button();
            _browseButton.Text = "Обзор";
            _browseButton.Size = new Size(80, 25);
            _browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _browseButton.UseVisualStyleBackColor = true;
            _browseButton.Click += BrowseButton_Click;

            folderPanel.Controls.Add(_pathTextBox);
            folderPanel.Controls.Add(_browseButton);
            // Positions are computed by hand on resize. For a panel client width of 876, the text
            // box becomes 876 - 112 = 764 wide, ending at 776. The button then starts at 784 and,
            // being 80 wide, ends 12 px from the right edge.
            folderPanel.Resize += delegate
            {
                _pathTextBox.Width = Math.Max(100, folderPanel.ClientSize.Width - 112);
                _browseButton.Location = new Point(_pathTextBox.Right + 8, 10);
            };

            _mainLayout.Controls.Add(folderPanel, 0, 0);
        }

        /// <summary>
        /// The preview area is a black video surface with overlaid previous/next arrows, and below
        /// it a 42 px strip holding play/pause, seek, time and volume.
        /// </summary>
        private void BuildPreviewPanel()
        {
            _videoOuterPanel = new Panel();
            _videoOuterPanel.Dock = DockStyle.Fill;
            _videoOuterPanel.Padding = new Padding(12, 0, 12, 8);

            TableLayoutPanel previewLayout = new TableLayoutPanel();
            previewLayout.Dock = DockStyle.Fill;
            previewLayout.ColumnCount = 1;
            previewLayout.RowCount = 2;
            previewLayout.Margin = Padding.Empty;
            previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42.0F));

            _videoSurfacePanel = new Panel();
            _videoSurfacePanel.Dock = DockStyle.Fill;
            _videoSurfacePanel.BorderStyle = BorderStyle.FixedSingle;
            _videoSurfacePanel.BackColor = Color.Black;
            _videoSurfacePanel.Margin = Padding.Empty;

            _videoSurface = new VideoSurfaceControl();
            _videoSurface.Dock = DockStyle.Fill;

            _videoPlaceholder = new Label();
            _videoPlaceholder.Text = "Здесь будет показано видео.";
            _videoPlaceholder.Dock = DockStyle.Fill;
            _videoPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
            _videoPlaceholder.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            _videoPlaceholder.ForeColor = Color.FromArgb(175, 175, 175);
            _videoPlaceholder.BackColor = Color.Black;

            _previousButton = CreateNavigationButton(true);
            _previousButton.Click += PreviousButton_Click;
            _nextButton = CreateNavigationButton(false);
            _nextButton.Click += NextButton_Click;

            _videoSurfacePanel.Controls.Add(_videoSurface);
            _videoSurfacePanel.Controls.Add(_videoPlaceholder);
            _videoSurfacePanel.Controls.Add(_previousButton);
            _videoSurfacePanel.Controls.Add(_nextButton);
            // Z-order puts the placeholder over the video surface and the arrow buttons over both.
            // ShowVideoPlaceholder and HideVideoPlaceholder redo this order when they swap which
            // one is visible.
            _videoPlaceholder.BringToFront();
            _previousButton.BringToFront();
            _nextButton.BringToFront();

            _playerControlsPanel = new Panel();
            _playerControlsPanel.Dock = DockStyle.Fill;
            _playerControlsPanel.Margin = Padding.Empty;
            _playerControlsPanel.BackColor = SystemColors.Control;

            _playPauseButton = new Button();
            _playPauseButton.Text = "Пуск";
            _playPauseButton.Size = new Size(58, 28);
            _playPauseButton.Location = new Point(0, 7);
            _playPauseButton.TabStop = false;
            _playPauseButton.UseVisualStyleBackColor = true;
            _playPauseButton.Click += PlayPauseButton_Click;

            _seekBar = new TrackBar();
            _seekBar.Minimum = 0;
            // The seek bar uses a fixed 0–1000 scale, which is mapped to the video duration in
            // SeekBar_MouseUp and PlaybackTimer_Tick.
            _seekBar.Maximum = 1000;
            _seekBar.Value = 0;
            _seekBar.TickStyle = TickStyle.None;
            _seekBar.AutoSize = false;
            _seekBar.Height = 28;
            _seekBar.Location = new Point(64, 7);
            _seekBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _seekBar.TabStop = false;
            // Pressing on the bar marks a drag in progress. The seek itself is only sent to the
            // player on MouseUp.
            _seekBar.MouseDown += delegate { _isSeeking = true; };
            _seekBar.MouseUp += SeekBar_MouseUp;
            // Clears the dragging flag if mouse capture is lost without a MouseUp, so timer
            // updates of the bar resume.
            _seekBar.MouseCaptureChanged += delegate
            {
                if (!_seekBar.Capture)
                {
                    _isSeeking = false;
                }
            };

            _timeLabel = new Label();
            _timeLabel.Text = "00:00 / 00:00";
            _timeLabel.Size = new Size(112, 28);
            _timeLabel.TextAlign = ContentAlignment.MiddleCenter;
            _timeLabel.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            _timeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            _volumeLabel = new Label();
            _volumeLabel.Text = "Громкость";
            _volumeLabel.Size = new Size(70, 28);
            _volumeLabel.TextAlign = ContentAlignment.MiddleRight;
            _volumeLabel.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            _volumeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            _volumeBar = new TrackBar();
            _volumeBar.Minimum = 0;
            _volumeBar.Maximum = 100;
            _volumeBar.Value = 100;
            _volumeBar.TickStyle = TickStyle.None;
            _volumeBar.AutoSize = false;
            _volumeBar.Size = new Size(96, 28);
            _volumeBar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _volumeBar.TabStop = false;
            _volumeBar.ValueChanged += VolumeBar_ValueChanged;
            // Gives focus back to the hidden panel after the volume bar is used, so arrow keys and
            // hotkeys are not swallowed by the track bar.
            _volumeBar.MouseUp += delegate { ReturnFocusToMainPanel(); };

            _playerControlsPanel.Controls.Add(_playPauseButton);
            _playerControlsPanel.Controls.Add(_seekBar);
            _playerControlsPanel.Controls.Add(_timeLabel);
            _playerControlsPanel.Controls.Add(_volumeLabel);
            _playerControlsPanel.Controls.Add(_volumeBar);
            _playerControlsPanel.Resize += delegate { LayoutPlayerControls(); };

            previewLayout.Controls.Add(_videoSurfacePanel, 0, 0);
            previewLayout.Controls.Add(_playerControlsPanel, 0, 1);
            _videoOuterPanel.Controls.Add(previewLayout);
            // The arrows are re-centred whenever the video panel changes size.
            _videoSurfacePanel.Resize += delegate { UpdateArrowPositions(); };

            _mainLayout.Controls.Add(_videoOuterPanel, 0, 1);
        }

        /// <summary>
        /// The category row is a bordered flow panel of buttons, with a centred hint label over it
        /// while there are no categories, and a small right-aligned line about deleting with the
        /// right mouse button.
        /// </summary>
        private void BuildCategoriesPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(12, 0, 12, 8);

            TableLayoutPanel categoryLayout = new TableLayoutPanel();
            categoryLayout.Dock = DockStyle.Fill;
            categoryLayout.ColumnCount = 1;
            categoryLayout.RowCount = 2;
            categoryLayout.Margin = Padding.Empty;
            categoryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            categoryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            categoryLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18.0F));

            Panel categoryOuterPanel = new Panel();
            categoryOuterPanel.Dock = DockStyle.Fill;
            categoryOuterPanel.BorderStyle = BorderStyle.FixedSingle;
            categoryOuterPanel.Padding = new Padding(5);

            _categoryFlowPanel = new FlowLayoutPanel();
            _categoryFlowPanel.Dock = DockStyle.Fill;
            _categoryFlowPanel.AutoScroll = false;
            _categoryFlowPanel.Margin = Padding.Empty;
            _categoryFlowPanel.WrapContents = true;
            _categoryFlowPanel.FlowDirection = FlowDirection.LeftToRight;

            _categoriesPlaceholder = new Label();
            _categoriesPlaceholder.Text = "Здесь будут кнопки для сортировки видео по категориям.";
            _categoriesPlaceholder.Dock = DockStyle.Fill;
            _categoriesPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
            _categoriesPlaceholder.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            _categoriesPlaceholder.ForeColor = Color.FromArgb(100, 100, 100);
            _categoriesPlaceholder.BackColor = Color.Transparent;
            _categoriesPlaceholder.AutoEllipsis = true;

            Label deleteHint = new Label();
            deleteHint.Text = "Удалить категорию — правая кнопка мыши";
            deleteHint.Dock = DockStyle.Fill;
            deleteHint.TextAlign = ContentAlignment.MiddleRight;
            deleteHint.Font = new Font("Segoe UI", 8.0F, FontStyle.Italic);
            deleteHint.ForeColor = Color.Gray;

            categoryOuterPanel.Controls.Add(_categoryFlowPanel);
            categoryOuterPanel.Controls.Add(_categoriesPlaceholder);
            // The hint label sits over the flow panel. UpdateCategoriesPlaceholder shows or hides
            // it as categories come and go.
            _categoriesPlaceholder.BringToFront();
            categoryLayout.Controls.Add(categoryOuterPanel, 0, 0);
            categoryLayout.Controls.Add(deleteHint, 0, 1);
            panel.Controls.Add(categoryLayout);

            _mainLayout.Controls.Add(panel, 0, 2);
            // A width change can alter how many buttons fit per line, so the row height is
            // recomputed on each resize of the flow panel.
            _categoryFlowPanel.Resize += delegate { UpdateCategoryRowHeight(); };
        }

        /// <summary>
        /// The editor row has the category name box, a one-character hotkey box and the Add button.
        /// To their right, two labels show the current file name and its "N из M" position.
        /// </summary>
        private void BuildCategoryEditor()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(12, 5, 12, 8);

            _categoryTextBox = new TextBox();
            _categoryTextBox.Location = new Point(12, 8);
            _categoryTextBox.Size = new Size(220, 25);
            ConfigurePlaceholder(_categoryTextBox, CategoryPlaceholder);

            _hotkeyTextBox = new TextBox();
            _hotkeyTextBox.Location = new Point(_categoryTextBox.Right + 8, 8);
            _hotkeyTextBox.Size = new Size(70, 25);
            // MaxLength keeps the box to one character. HotkeyTextBox_KeyPress also replaces the
            // content on every accepted key, so typing a new key overwrites the old one.
            _hotkeyTextBox.MaxLength = 1;
            _hotkeyTextBox.TextAlign = HorizontalAlignment.Center;
            ConfigurePlaceholder(_hotkeyTextBox, HotkeyPlaceholder);
            _hotkeyTextBox.KeyPress += HotkeyTextBox_KeyPress;

            _addCategoryButton = new Button();
            _addCategoryButton.Text = "Добавить";
            _addCategoryButton.Location = new Point(_hotkeyTextBox.Right + 8, 6);
            _addCategoryButton.Size = new Size(95, 27);
            _addCategoryButton.UseVisualStyleBackColor = true;
            _addCategoryButton.Click += AddCategoryButton_Click;

            _fileNameLabel = new Label();
            _fileNameLabel.Location = new Point(_addCategoryButton.Right + 12, 5);
            _fileNameLabel.Size = new Size(350, 20);
            _fileNameLabel.TextAlign = ContentAlignment.MiddleRight;
            _fileNameLabel.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            _fileNameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _fileNameLabel.AutoEllipsis = true;

            _counterLabel = new Label();
            _counterLabel.Location = new Point(_addCategoryButton.Right + 12, 25);
            _counterLabel.Size = new Size(350, 18);
            _counterLabel.TextAlign = ContentAlignment.MiddleRight;
            _counterLabel.Font = new Font("Segoe UI", 9.0F, FontStyle.Italic);
            _counterLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _counterLabel.AutoEllipsis = true;

            panel.Controls.Add(_categoryTextBox);
            panel.Controls.Add(_hotkeyTextBox);
            panel.Controls.Add(_addCategoryButton);
            panel.Controls.Add(_fileNameLabel);
            panel.Controls.Add(_counterLabel);
            // With the fixed widths the Add button ends at 413, so the labels start at 425. They
            // take the remaining width less a 12 px margin, but are never narrower than 180.
            panel.Resize += delegate
            {
                Int32 left = _addCategoryButton.Right + 12;
                Int32 width = Math.Max(180, panel.ClientSize.Width - left - 12);
                _fileNameLabel.SetBounds(left, 5, width, 20);
                _counterLabel.SetBounds(left, 25, width, 18);
            };

            _mainLayout.Controls.Add(panel, 0, 3);
        }

        /// <summary>
        /// The status bar holds right-aligned links for the About dialog, the program site and the
        /// donation page. The links are pushed right by a spring label and split by "|" separators.
        /// </summary>
        private void BuildStatusBar()
        {
            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Dock = DockStyle.Fill;
            statusStrip.SizingGrip = false;
            statusStrip.AutoSize = false;
            statusStrip.ShowItemToolTips = true;

            // A Spring label takes up all free width, which leaves the links that follow it
            // aligned to the right.
            ToolStripStatusLabel spring = new ToolStripStatusLabel();
            spring.Spring = true;

            ToolStripStatusLabel aboutLink = CreateStatusLink("О программе", "Информация о программе");
            ToolStripStatusLabel siteLink = CreateStatusLink("Сайт программы", "Открыть сайт программы");
            ToolStripStatusLabel donateLink = CreateStatusLink("Поддержать автора", "Открыть страницу поддержки автора");
            ToolStripStatusLabel separator = new ToolStripStatusLabel("|");
            separator.Visible = true;

            aboutLink.LinkColor = Color.DarkOrange;
            donateLink.LinkColor = Color.Green;
            donateLink.Visible = true;

            aboutLink.Click += delegate { ShowAboutDialog(); };
            siteLink.Click += delegate { OpenUrl(ProgramSiteUrl); };
            donateLink.Click += delegate { OpenUrl(DonateUrl); };

            statusStrip.Items.Add(spring);
            statusStrip.Items.Add(aboutLink);
            statusStrip.Items.Add(new ToolStripStatusLabel("|"));
            statusStrip.Items.Add(siteLink);
            statusStrip.Items.Add(separator);
            statusStrip.Items.Add(donateLink);

            _mainLayout.Controls.Add(statusStrip, 0, 4);
        }

        private static ToolStripStatusLabel CreateStatusLink(String text, String toolTip)
        {
            ToolStripStatusLabel result = new ToolStripStatusLabel();
            result.Text = text;
            result.ToolTipText = toolTip;
            result.IsLink = true;
            result.LinkColor = Color.Blue;
            result.Spring = false;
            return result;
        }

        /// <summary>
        /// Builds a hidden, flat, dark arrow button. The arrow is drawn in its Paint handler, and
        /// the button is darkened while the mouse is over it.
        /// </summary>
        private static Button CreateNavigationButton(Boolean pointsLeft)
        {
            Button button = new Button();
            button.Size = new Size(28, 70);
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(70, 70, 70);
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
            button.Visible = false;
            button.TabStop = false;
            button.FlatAppearance.BorderSize = 0;
            button.Paint += delegate(Object sender, PaintEventArgs e)
            {
                Rectangle bounds = button.ClientRectangle;
                Int32 centerX = bounds.Width / 2;
                Int32 centerY = bounds.Height / 2;
                // Draws a chevron centred on the button. On a 28×70 button the centre is (14, 35).
                // The left arrow's tip is then at (9, 35) and its back corners are at (18, 25) and
                // (18, 45). The right arrow mirrors these points.
                Point[] points = pointsLeft
                    ? new Point[] { new Point(centerX + 4, centerY - 10), new Point(centerX - 5, centerY), new Point(centerX + 4, centerY + 10) }
                    : new Point[] { new Point(centerX - 4, centerY - 10), new Point(centerX + 5, centerY), new Point(centerX - 4, centerY + 10) };

                using (Brush brush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillPolygon(brush, points);
                }
            };
            button.MouseEnter += delegate { button.BackColor = Color.FromArgb(45, 45, 45); };
            button.MouseLeave += delegate { button.BackColor = Color.FromArgb(70, 70, 70); };
            return button;
        }

        /// <summary>
        /// Changing folders asks for confirmation only when a folder is open and still has videos
        /// left to sort. If the user confirms and picks a folder, the old session is saved and
        /// cleared before the new folder is opened.
        /// </summary>
        private void BrowseButton_Click(Object sender, EventArgs e)
        {
            // Checked before the dialog is shown, so cancelling the folder picker leaves the
            // current session untouched.
            Boolean hadPreviousSession = !String.IsNullOrEmpty(_currentDirectory);
            if (hadPreviousSession && _hasActiveSession)
            {
                DialogResult confirmation = MessageBox.Show(
                    "При выборе новой папки текущая рабочая сессия будет сброшена.\nСведения о ней останутся в файле настройки выбранной папки.\n\nПродолжить?",
                    "Смена папки",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (confirmation != DialogResult.Yes)
                {
                    return;
                }
            }

            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = PathPlaceholder;
                dialog.ShowNewFolderButton = false;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The old folder's state is written to its own settings file before the fields
                // that point to that file are cleared by ResetSession.
                if (hadPreviousSession)
                {
                    SaveSession(true);
                    ResetSession();
                }

                OpenDirectory(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Loads a folder in a fixed order. It sets the directory and settings-file path, loads the
        /// session (which recreates categories), lists and sorts the videos, then restores the
        /// position. Any exception shows an error and resets to an empty session.
        /// </summary>
        private void OpenDirectory(String path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException("Выбранная папка не существует.");
                }

                // The directory must be set before LoadSession runs, because re-adding saved
                // categories calls TryGetSafeCategoryPath, which refuses to work without a current
                // directory.
                _currentDirectory = Path.GetFullPath(path);
                _sessionFilePath = Path.Combine(_currentDirectory, SessionFileName);
                SetTextBoxValue(_pathTextBox, _currentDirectory);

                // The session is loaded before the file list, and the saved last file name is held
                // until the list exists and can be searched.
                String lastFileName = LoadSession();
                _videoFiles.Clear();
                // Only the top level of the folder is searched. Names are sorted by culture
                // ignoring case, and ties are broken by ordinal comparison, so "a.mp4" and "A.mp4"
                // still come out in a stable order.
                _videoFiles.AddRange(Directory.EnumerateFiles(_currentDirectory, "*", SearchOption.TopDirectoryOnly)
                    .Where(file => SupportedExtensions.Contains(Path.GetExtension(file)))
                    .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(file => Path.GetFileName(file), StringComparer.Ordinal));

                // For example, if the saved name is "clip.mp4" and the sorted list holds it at
                // position 3, viewing resumes there. A missing or deleted file falls back to
                // position 0.
                _currentIndex = FindRestoredFileIndex(lastFileName);
                // A newly opened folder starts paused, with the placeholder shown, until the user
                // presses Play.
                _autoPlayEnabled = false;
                _hasActiveSession = _videoFiles.Count > 0;
                SaveSession(true);

                // An empty folder clears the player, which sets the index to -1. It is saved with
                // an empty last file, and the user is told no supported videos were found.
                if (_videoFiles.Count == 0)
                {
                    _hasActiveSession = false;
                    ClearVideoPlayer();
                    UpdateControlState();
                    SaveSession(true);
                    MessageBox.Show("В выбранной папке нет видео поддерживаемых форматов.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ShowCurrentVideo();
                UpdateControlState();
                SaveSession(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть выбранную папку.\n\nТехническая причина: " + ex.Message, "Ошибка открытия папки", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ResetSession();
            }
        }

        /// <summary>
        /// Returns -1 for an empty list. Otherwise it returns the position of the saved file name,
        /// compared without case, or 0 when the name is blank or not found.
        /// </summary>
        private Int32 FindRestoredFileIndex(String lastFileName)
        {
            if (_videoFiles.Count == 0)
            {
                return -1;
            }

            if (!String.IsNullOrWhiteSpace(lastFileName))
            {
                Int32 savedIndex = _videoFiles.FindIndex(file => String.Equals(Path.GetFileName(file), lastFileName, StringComparison.OrdinalIgnoreCase));
                if (savedIndex >= 0)
                {
                    return savedIndex;
                }
            }

            return 0;
        }

        /// <summary>
        /// Shows the file at _currentIndex. With autoplay off it only updates the labels and shows
        /// the placeholder. With autoplay on it opens the file and starts the timer. If opening
        /// throws, the failed file is dropped and the loop retries at the same index, which now
        /// holds the next file.
        /// </summary>
        private void ShowCurrentVideo()
        {
            // The loop ends by break on success, on placeholder-only display, on a failure to
            // release the old file, or when HandleVideoLoadFailure gives up. It continues only
            // after a failed file has been removed from the list.
            while (_videoFiles.Count > 0 && _currentIndex >= 0 && _currentIndex < _videoFiles.Count)
            {
                String filePath = _videoFiles[_currentIndex];
                try
                {
                    // The flag stays set through the message boxes below and is cleared in
                    // finally, so timer ticks do not act on a half-switched video.
                    _changingVideo = true;
                    try
                    {
                        ReleaseCurrentVideo();
                    }
                    catch (Exception closeEx)
                    {
                        MessageBox.Show(
                            "Не удалось освободить предыдущее видео.\n\nТехническая причина: " + closeEx.Message,
                            "Ошибка остановки видео",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // If the previous file cannot be released the loop stops, leaving the
                        // index pointing at the new file without opening it.
                        break;
                    }
                    // Clearing both markers lets the Ended and Failed handling fire again for the
                    // file about to be opened.
                    _handledEndedFile = null;
                    _handledFailedFile = null;
                    _seekBar.Value = 0;
                    _timeLabel.Text = "00:00 / 00:00";
                    _playPauseButton.Text = _autoPlayEnabled ? "Пауза" : "Пуск";
                    UpdateCounter();
                    // Saving here records the new current file as LastFile on every change of
                    // video.
                    SaveSession(true);

                    // Before the first Play press the file is not opened. The counter and name
                    // labels still move, so the user can step through files without loading them.
                    if (!_autoPlayEnabled)
                    {
                        ShowVideoPlaceholder();
                        break;
                    }

                    HideVideoPlaceholder();
                    // Recorded before Open so that, if the player later reports Failed, the timer
                    // can tell the failure belongs to this file.
                    _currentOpenedFile = filePath;
                    _player.Open(filePath);
                    _playbackTimer.Start();
                    break;
                }
                catch (Exception ex)
                {
                    // Open may throw directly, or fail later and be caught by the timer. Both
                    // routes go through HandleVideoLoadFailure.
                    if (!HandleVideoLoadFailure(filePath, ex.Message))
                    {
                        break;
                    }
                    continue;
                }
                finally
                {
                    _changingVideo = false;
                }
            }
        }

        /// <summary>
        /// Reports a file that could not be opened and removes it from the list, keeping
        /// _currentIndex on the same logical position. Returns true when another file can be tried,
        /// and false when the list is now empty or this file was already reported.
        /// </summary>
        private Boolean HandleVideoLoadFailure(String filePath, String technicalReason)
        {
            // Prevents the same failure being shown twice. The failure can reach here both from an
            // exception in ShowCurrentVideo and from a Failed state seen by the timer.
            if (String.Equals(_handledFailedFile, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _handledFailedFile = filePath;
            // The player's error text may be empty, in which case a generic reason is shown
            // instead.
            String reason = String.IsNullOrWhiteSpace(technicalReason) ? "FFmpeg не смог открыть этот файл." : technicalReason;

            MessageBox.Show(
                "Файл '" + Path.GetFileName(filePath) + "' открыть не удалось.\nВозможно, он поврежден, не является видео или FFmpeg не поддерживает его формат.\n\nТехническая причина: " + reason,
                "Ошибка загрузки",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            // The failed path is looked up again instead of assuming it sits at _currentIndex,
            // because the timer and ShowCurrentVideo call this from different points.
            Int32 failedIndex = _videoFiles.FindIndex(file => String.Equals(file, filePath, StringComparison.OrdinalIgnoreCase));
            if (failedIndex >= 0)
            {
                _videoFiles.RemoveAt(failedIndex);
                // Only removals before the current position shift it. For example, with [a, b, c],
                // the index at 1 and b failing, the index stays 1 and now points at c.
                if (failedIndex < _currentIndex)
                {
                    _currentIndex--;
                }
            }

            if (_videoFiles.Count == 0)
            {
                _hasActiveSession = false;
                ClearVideoPlayer();
                UpdateControlState();
                SaveSession(true);
                MessageBox.Show("Больше нет доступных видео для сортировки.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // If the removed file was the last one, the index falls back by one. For example, with
            // two files left and the index at 2, it is clamped to 1.
            _currentIndex = Clamp(_currentIndex, 0, _videoFiles.Count - 1);
            return true;
        }

        /// <summary>
        /// Steps back one file. At the first file it only shows a notice. It does nothing while a
        /// move is running or when there are no files.
        /// </summary>
        private void PreviousButton_Click(Object sender, EventArgs e)
        {
            if (_fileOperationInProgress || _videoFiles.Count == 0)
            {
                return;
            }

            // Left at the first file gives a message instead of wrapping around to the last one.
            if (_currentIndex <= 0)
            {
                MessageBox.Show("Это первое видео в папке.", "Навигация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _currentIndex--;
            ShowCurrentVideo();
        }

        /// <summary>
        /// Steps forward one file. At the last file it saves and shows the end-of-list dialog
        /// instead of wrapping around.
        /// </summary>
        private void NextButton_Click(Object sender, EventArgs e)
        {
            if (_fileOperationInProgress || _videoFiles.Count == 0)
            {
                return;
            }

            // Pressing Next at the last file does not change the index. The end-of-list dialog
            // therefore appears again each time Next is pressed there.
            if (_currentIndex >= _videoFiles.Count - 1)
            {
                SaveSession(true);
                ShowCompletedDialog();
                return;
            }

            _currentIndex++;
            ShowCurrentVideo();
        }

        /// <summary>
        /// The first press turns on autoplay and opens the current file. Later presses pause while
        /// playing, rewind and play once the file has ended, and otherwise resume. Focus goes back
        /// to the hidden panel afterwards.
        /// </summary>
        private void PlayPauseButton_Click(Object sender, EventArgs e)
        {
            if (_fileOperationInProgress || _videoFiles.Count == 0)
            {
                return;
            }

            try
            {
                // Until autoplay is on, no file has been opened, so the press has to load the
                // video rather than tell the player to play.
                if (!_autoPlayEnabled)
                {
                    _autoPlayEnabled = true;
                    ShowCurrentVideo();
                    return;
                }

                if (_player.State == FfmpegPlaybackState.Playing)
                {
                    _player.Pause();
                }
                else if (_player.State == FfmpegPlaybackState.Ended)
                {
                    // Clearing the end marker lets the timer advance again when this replay
                    // reaches its end.
                    _handledEndedFile = null;
                    _player.Seek(TimeSpan.Zero);
                    _player.Play();
                }
                else
                {
                    _player.Play();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось изменить состояние воспроизведения.\n\nТехническая причина: " + ex.Message, "Ошибка воспроизведения", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                ReturnFocusToMainPanel();
            }
        }

        /// <summary>
        /// Converts the seek bar's 0–1000 position into a time in the video and seeks there once
        /// the mouse is released. Nothing happens when the duration is not known (zero or less).
        /// </summary>
        private void SeekBar_MouseUp(Object sender, MouseEventArgs e)
        {
            try
            {
                if (_videoFiles.Count == 0)
                {
                    return;
                }

                Int64 duration = _player.Duration.Ticks;
                if (duration > 0)
                {
                    // For example, for a 60 s video (600,000,000 ticks) with the bar at 250 of
                    // 1000, the target is 150,000,000 ticks, which is 15 s.
                    Int64 target = (Int64)(duration * ((Double)_seekBar.Value / _seekBar.Maximum));
                    // Seeking back from the end makes the file playable again, so its Ended state
                    // must be able to trigger the advance once more.
                    _handledEndedFile = null;
                    _player.Seek(TimeSpan.FromTicks(Clamp(target, 0, duration)));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось выполнить перемотку.\n\nТехническая причина: " + ex.Message, "Ошибка воспроизведения", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Cleared in finally so the timer resumes updating the bar even if the seek
                // throws.
                _isSeeking = false;
                ReturnFocusToMainPanel();
            }
        }

        /// <summary>
        /// The bar's ValueChanged can fire before the constructor has created the player, which is
        /// why the player is checked for null before its volume is set.
        /// </summary>
        private void VolumeBar_ValueChanged(Object sender, EventArgs e)
        {
            if (_player != null)
            {
                _player.Volume = _volumeBar.Value;
            }
        }

        /// <summary>
        /// Runs every 200 ms. It refreshes the play/pause caption, the seek bar and the time label.
        /// When the player reports Failed it drops the file and tries the next one. When the player
        /// reports Ended it advances once to the next file, or at the last file shows the
        /// end-of-list dialog.
        /// </summary>
        private void PlaybackTimer_Tick(Object sender, EventArgs e)
        {
            if (_videoFiles.Count == 0)
            {
                _playbackTimer.Stop();
                return;
            }

            // Skips the tick while a video is being switched, a state is being handled, or a file
            // is being moved, and when the index is out of range. Message boxes in those paths
            // keep the message loop running, so this timer keeps ticking during them.
            if (_changingVideo || _handlingPlaybackState || _fileOperationInProgress || _currentIndex < 0 || _currentIndex >= _videoFiles.Count)
            {
                return;
            }

            try
            {
                // The caption follows the player's actual state, so a pause or end reached in the
                // player also shows up on the button.
                _playPauseButton.Text = _player.State == FfmpegPlaybackState.Playing ? "Пауза" : "Пуск";

                Int64 duration = _player.Duration.Ticks;
                Int64 position = Math.Max(0, _player.Position.Ticks);

                // For example, at position 15 s of 60 s the ratio is 0.25, and the bar is set to
                // 250 of 1000. A drag in progress is not overwritten.
                if (!_isSeeking && duration > 0)
                {
                    Double percent = Clamp((Double)position / duration, 0.0, 1.0);
                    _seekBar.Value = Clamp((Int32)Math.Round(percent * _seekBar.Maximum), _seekBar.Minimum, _seekBar.Maximum);
                }

                _timeLabel.Text = FormatMediaTime(position) + " / " + FormatMediaTime(duration);

                String currentPath = _videoFiles[_currentIndex];
                // A Failed state counts only when it belongs to the file now shown. A stale state
                // from a file already closed is ignored.
                if (_player.State == FfmpegPlaybackState.Failed && String.Equals(_currentOpenedFile, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    _handlingPlaybackState = true;
                    try
                    {
                        if (HandleVideoLoadFailure(currentPath, _player.LastError))
                        {
                            ShowCurrentVideo();
                        }
                    }
                    finally
                    {
                        _handlingPlaybackState = false;
                    }
                    return;
                }

                // Advance happens once per file. _handledEndedFile is set before moving on, so
                // later ticks that still see Ended for this path do nothing.
                if (_player.State == FfmpegPlaybackState.Ended && String.Equals(_currentOpenedFile, currentPath, StringComparison.OrdinalIgnoreCase) && !String.Equals(_handledEndedFile, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    _handledEndedFile = currentPath;
                    _handlingPlaybackState = true;
                    try
                    {
                        // At the last file the end is handled by the dialog. The index stays put,
                        // so Play can replay that file.
                        if (_currentIndex < _videoFiles.Count - 1)
                        {
                            _currentIndex++;
                            ShowCurrentVideo();
                        }
                        else
                        {
                            SaveSession(true);
                            ShowCompletedDialog();
                        }
                    }
                    finally
                    {
                        _handlingPlaybackState = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the file in the player and forgets which file was open. Exceptions from Close
        /// propagate to the caller.
        /// </summary>
        private void ReleaseCurrentVideo()
        {
            _player.Close();
            _currentOpenedFile = null;
        }

        /// <summary>
        /// Releases the current video for callers that cannot act on a failure, namely clearing the
        /// player and closing the form. Errors are ignored.
        /// </summary>
        private void StopCurrentVideo()
        {
            try
            {
                ReleaseCurrentVideo();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the player and preview to the no-video state. It also sets the index to -1,
        /// which UpdateCounter and UpdateControlState then treat as having no current file.
        /// </summary>
        private void ClearVideoPlayer()
        {
            StopCurrentVideo();
            _playbackTimer.Stop();
            _currentOpenedFile = null;
            _handledEndedFile = null;
            _handledFailedFile = null;
            _currentIndex = -1;
            _seekBar.Value = 0;
            _timeLabel.Text = "00:00 / 00:00";
            _playPauseButton.Text = "Пуск";
            _videoSurface.ClearFrame();
            UpdateCounter();
            ShowVideoPlaceholder();
        }

        /// <summary>
        /// After the placeholder is raised, the arrows are raised again so they stay above it.
        /// </summary>
        private void ShowVideoPlaceholder()
        {
            _videoPlaceholder.Visible = true;
            _videoPlaceholder.BringToFront();
            _previousButton.BringToFront();
            _nextButton.BringToFront();
        }

        private void HideVideoPlaceholder()
        {
            _videoPlaceholder.Visible = false;
            _videoSurface.BringToFront();
            _previousButton.BringToFront();
            _nextButton.BringToFront();
        }

        /// <summary>
        /// Lays out the control strip from right to left. The volume bar goes at the right edge,
        /// the volume label and time label to its left, and the seek bar fills the gap after the
        /// play button with a width of at least 40.
        /// </summary>
        private void LayoutPlayerControls()
        {
            if (_playerControlsPanel == null)
            {
                return;
            }

            Int32 width = _playerControlsPanel.ClientSize.Width;
            _volumeBar.Location = new Point(Math.Max(0, width - _volumeBar.Width), 7);
            _volumeLabel.Location = new Point(Math.Max(0, _volumeBar.Left - _volumeLabel.Width), 7);
            _timeLabel.Location = new Point(Math.Max(0, _volumeLabel.Left - _timeLabel.Width - 6), 7);

            Int32 seekLeft = _playPauseButton.Right + 6;
            Int32 seekRight = _timeLabel.Left - 6;
            _seekBar.Location = new Point(seekLeft, 7);
            _seekBar.Width = Math.Max(40, seekRight - seekLeft);
        }

        /// <summary>
        /// Formats ticks as MM:SS, or as HH:MM:SS from one hour up, with negatives shown as zero.
        /// For example, 125 s gives "02:05" and 3,725 s gives "01:02:05".
        /// </summary>
        private static String FormatMediaTime(Int64 ticks)
        {
            if (ticks < 0)
            {
                ticks = 0;
            }

            TimeSpan span = TimeSpan.FromTicks(ticks);
            // Total hours are used rather than the Hours component, so a 25-hour span shows "25"
            // instead of wrapping to "01".
            if (span.TotalHours >= 1.0)
            {
                return ((Int32)span.TotalHours).ToString("00") + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
            }

            return span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
        }

        /// <summary>
        /// Reads the editor boxes, treating placeholder text as empty, and tries to add the
        /// category. On success it clears both boxes back to their hints and saves the session.
        /// </summary>
        private void AddCategoryButton_Click(Object sender, EventArgs e)
        {
            String categoryName = GetTextBoxValue(_categoryTextBox, CategoryPlaceholder);
            // A blank hotkey box or an unsupported character becomes '\0', and the category is
            // created without a hotkey.
            Char hotkey = NormalizeHotkey(GetTextBoxValue(_hotkeyTextBox, HotkeyPlaceholder));
            String error;
            if (!TryAddCategory(categoryName, hotkey, out error))
            {
                MessageBox.Show(error, "Категория", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The boxes are reset only on success, so after an error the user can correct what
            // they typed.
            ResetPlaceholder(_categoryTextBox);
            ResetPlaceholder(_hotkeyTextBox);
            SaveSession(true);
            ReturnFocusToMainPanel();
        }

        /// <summary>
        /// Validates the name and hotkey, creates the category folder inside the working directory,
        /// and then creates the coloured button and registers the category. LoadSession also uses
        /// this method to rebuild saved categories, so loading recreates any missing category
        /// folders.
        /// </summary>
        private Boolean TryAddCategory(String categoryName, Char hotkey, out String error)
        {
            error = null;
            if (String.IsNullOrWhiteSpace(categoryName))
            {
                error = "Введите название категории.";
                return false;
            }

            // Surrounding spaces are trimmed before validation, so " Cats " becomes "Cats" both on
            // disk and on the button.
            categoryName = categoryName.Trim();
            if (!TryValidateCategoryName(categoryName, out error))
            {
                return false;
            }

            if (_categories.Any(category => String.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase)))
            {
                error = "Категория с таким именем уже существует.";
                return false;
            }

            // Conflicts are checked by physical key rather than by character. A Latin letter and
            // the character mapped to the same key in RussianKeyboardMap therefore count as the
            // same hotkey.
            if (hotkey != '\0' && _categories.Any(category => category.Hotkey != '\0' && GetPhysicalKey(category.Hotkey) == GetPhysicalKey(hotkey)))
            {
                error = "Эта клавиша уже используется другой категорией.";
                return false;
            }

            String categoryPath;
            if (!TryGetSafeCategoryPath(categoryName, out categoryPath, out error))
            {
                return false;
            }

            try
            {
                // A file with the category's name would make CreateDirectory fail, so the case is
                // reported with its own message.
                if (File.Exists(categoryPath))
                {
                    error = "Создать категорию нельзя: в папке сортировки уже есть файл с таким именем.";
                    return false;
                }

                // CreateDirectory does nothing if the folder already exists, so an existing folder
                // can be reused as a category.
                Directory.CreateDirectory(categoryPath);
            }
            catch (Exception ex)
            {
                error = "Не удалось создать папку категории.\n\nТехническая причина: " + ex.Message;
                return false;
            }

            CategoryDefinition definition = new CategoryDefinition(categoryName, hotkey);
            Button button = new Button();
            button.Text = GetCategoryButtonText(definition);
            button.Size = new Size(115, 32);
            // The colour comes from the count before the new category is added, so the third
            // category gets colour index 2.
            button.BackColor = CategoryColors[_categories.Count % CategoryColors.Length];
            button.FlatStyle = FlatStyle.Standard;
            button.UseVisualStyleBackColor = false;
            button.Margin = new Padding(3);
            button.AutoEllipsis = true;
            button.Tag = definition;
            definition.Button = button;
            button.Click += delegate { MoveCurrentVideoToCategory(definition); };
            // Deletion happens only when the right button is released over the button itself, so
            // dragging off the button before release cancels it.
            button.MouseUp += delegate(Object sender, MouseEventArgs args)
            {
                if (args.Button == MouseButtons.Right && button.ClientRectangle.Contains(args.Location))
                {
                    DeleteCategory(definition);
                }
            };

            // The lists and the button are updated only after the folder exists, so a failed
            // create leaves no half-registered category.
            _categories.Add(definition);
            if (hotkey != '\0')
            {
                _hotkeyCategories.Add(hotkey, definition);
            }
            // Adding a name again removes it from the deleted-names set, so it is not saved as
            // both active and excluded.
            _excludedCategoryNames.Remove(categoryName);
            _categoryFlowPanel.Controls.Add(button);
            _toolTip.SetToolTip(button, categoryName);
            UpdateCategoryRowHeight();
            UpdateCategoriesPlaceholder();
            UpdateControlState();
            return true;
        }

        /// <summary>
        /// Moves the current file into the category's folder. It blocks other actions while
        /// working, releases the player's hold on the file first, and then shows the file that
        /// takes the moved file's place. If the move fails, the user is told and the source file is
        /// reopened if it still exists.
        /// </summary>
        private void MoveCurrentVideoToCategory(CategoryDefinition category)
        {
            if (_fileOperationInProgress)
            {
                return;
            }

            if (_videoFiles.Count == 0 || _currentIndex < 0 || _currentIndex >= _videoFiles.Count)
            {
                MessageBox.Show("Нет видео для перемещения.", "Перемещение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            String destinationDirectory;
            String error;
            if (!TryGetSafeCategoryPath(category.Name, out destinationDirectory, out error))
            {
                MessageBox.Show(error, "Ошибка перемещения", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // If the category folder already holds a file with this name, GetAvailableTargetPath
            // picks a free numbered name, so nothing in the category is overwritten.
            String sourcePath = _videoFiles[_currentIndex];
            String targetPath = GetAvailableTargetPath(destinationDirectory, Path.GetFileName(sourcePath));
            Boolean playerReleased = false;
            try
            {
                // Set before any file work and shown through UpdateControlState. Hotkeys, clicks,
                // timer ticks and closing the form check this flag while the move runs.
                _fileOperationInProgress = true;
                UpdateControlState();

                Directory.CreateDirectory(destinationDirectory);
                // The player is closed before File.Move, so that a file still held open by the
                // player does not block the move.
                ReleaseCurrentVideo();
                playerReleased = true;
                File.Move(sourcePath, targetPath);
                // After removal the same index holds the next file. For example, moving the 2nd of
                // 5 files leaves the old 3rd file at index 1.
                _videoFiles.RemoveAt(_currentIndex);

                if (_videoFiles.Count == 0)
                {
                    _hasActiveSession = false;
                    ClearVideoPlayer();
                    UpdateControlState();
                    SaveSession(true);
                    ShowCompletedDialog();
                }
                else
                {
                    // Only moving the last entry changes the index. With 5 files and the index at
                    // 4, the list drops to 4 and the index is clamped to 3.
                    _currentIndex = Clamp(_currentIndex, 0, _videoFiles.Count - 1);
                    ShowCurrentVideo();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось переместить файл '" + Path.GetFileName(sourcePath) + "'.\n\nТехническая причина: " + ex.Message,
                    "Ошибка перемещения",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // The file is reopened only when the player was released and the source is still
                // there. An exception before release has left the player as it was.
                if (playerReleased && File.Exists(sourcePath))
                {
                    ShowCurrentVideo();
                }
            }
            finally
            {
                // Cleared in finally so the form can be used, and closed, again even after a
                // failed move.
                _fileOperationInProgress = false;
                UpdateControlState();
            }
        }

        /// <summary>
        /// Removes a category from the program after confirmation, leaving its folder and the files
        /// in it on disk. The name is recorded as excluded, the remaining buttons are recoloured by
        /// their new positions, and the session is saved.
        /// </summary>
        private void DeleteCategory(CategoryDefinition category)
        {
            DialogResult confirmation = MessageBox.Show(
                "Удалить категорию '" + category.Name + "'?\nПапка категории и находящиеся в ней файлы удалены не будут.",
                "Удаление категории",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirmation != DialogResult.Yes)
            {
                return;
            }

            _categories.Remove(category);
            if (category.Hotkey != '\0')
            {
                _hotkeyCategories.Remove(category.Hotkey);
            }
            // The name is kept in the excluded set and written to the session file under
            // ExcludedCategories.
            _excludedCategoryNames.Add(category.Name);
            _categoryFlowPanel.Controls.Remove(category.Button);
            category.Button.Dispose();
            // Colours follow position, so removing the second of four categories shifts the third
            // and fourth down one colour each.
            RefreshCategoryButtonColors();
            UpdateCategoryRowHeight();
            UpdateCategoriesPlaceholder();
            SaveSession(true);
        }

        /// <summary>
        /// Reads the folder's settings file, rebuilds its categories and excluded names, and
        /// returns the saved last file name. Returns null when the file is missing. When the file
        /// is unreadable or malformed it also returns null, after clearing anything partly loaded
        /// and warning the user.
        /// </summary>
        private String LoadSession()
        {
            // State from a previous folder is dropped first, so only this folder's saved
            // categories remain.
            ClearCategories();
            _excludedCategoryNames.Clear();

            if (!File.Exists(_sessionFilePath))
            {
                return null;
            }

            try
            {
                // DTD processing is prohibited, no external resolver is used, comments are
                // skipped, and the document is capped at 1,048,576 characters.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                settings.MaxCharactersInDocument = 1048576L;
                settings.IgnoreComments = true;

                XDocument document;
                using (XmlReader reader = XmlReader.Create(_sessionFilePath, settings))
                {
                    document = XDocument.Load(reader, LoadOptions.None);
                }
                XElement root = document.Root;
                // The root must be VibeSorterSession with version "1" and application "video".
                // Anything else is treated as a corrupt file and handled by the catch below.
                if (root == null || root.Name != "VibeSorterSession" || !String.Equals((String)root.Attribute("version"), "1", StringComparison.Ordinal) || !String.Equals((String)root.Attribute("application"), "video", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Файл имеет неизвестный формат.");
                }

                // Excluded names are kept only when they pass the same name validation used for
                // new categories.
                XElement excludedElement = root.Element("ExcludedCategories");
                if (excludedElement != null)
                {
                    foreach (XElement item in excludedElement.Elements("Category"))
                    {
                        String name = ((String)item.Attribute("name") ?? String.Empty).Trim();
                        String unused;
                        if (TryValidateCategoryName(name, out unused))
                        {
                            _excludedCategoryNames.Add(name);
                        }
                    }
                }

                List<String> failedCategories = new List<String>();
                XElement categoriesElement = root.Element("Categories");
                if (categoriesElement != null)
                {
                    foreach (XElement item in categoriesElement.Elements("Category"))
                    {
                        String name = ((String)item.Attribute("name") ?? String.Empty).Trim();
                        Char hotkey = NormalizeHotkey((String)item.Attribute("hotkey"));
                        String ignoredError;
                        // Each saved category goes through the full add path, which validates,
                        // checks for duplicates and conflicts, and creates its folder. Those that
                        // fail are collected and reported together in one warning.
                        if (!TryAddCategory(name, hotkey, out ignoredError))
                        {
                            failedCategories.Add(String.IsNullOrEmpty(name) ? "(без имени)" : name);
                        }
                    }
                }

                if (failedCategories.Count > 0)
                {
                    MessageBox.Show(
                        "Некоторые категории из файла настройки пропущены:\n" + String.Join(", ", failedCategories.ToArray()),
                        "Восстановление настроек",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                XElement lastElement = root.Element("LastFile");
                // A missing LastFile element gives null. An empty one gives an empty string, which
                // FindRestoredFileIndex treats as no saved file.
                return lastElement == null ? null : lastElement.Value;
            }
            catch (Exception ex)
            {
                // A failure part-way through can leave some categories added, so they are cleared
                // again to start clean.
                ClearCategories();
                _excludedCategoryNames.Clear();
                MessageBox.Show(
                    "Файл настройки 'Vibe Video Sorter.cfg' поврежден или недоступен.\nБудет начата новая рабочая сессия.\n\nТехническая причина: " + ex.Message,
                    "Восстановление настроек",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>
        /// Writes the session as XML. It holds the current file name, the categories with their
        /// hotkeys, and the excluded names sorted by culture and then ordinal. Nothing is written
        /// without an open folder. The document is saved to a uniquely named temporary file that
        /// then replaces the settings file, and on failure the temporary file is deleted.
        /// </summary>
        private void SaveSession(Boolean notifyOnError)
        {
            if (String.IsNullOrEmpty(_sessionFilePath) || String.IsNullOrEmpty(_currentDirectory))
            {
                return;
            }

            // A new GUID per save gives a temporary name that does not collide with a leftover
            // temporary file from an earlier save.
            String temporaryPath = _sessionFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // An empty string is stored when there is no current video, for example after the
                // last file has been sorted.
                String lastFile = _currentIndex >= 0 && _currentIndex < _videoFiles.Count ? Path.GetFileName(_videoFiles[_currentIndex]) : String.Empty;
                XElement categories = new XElement("Categories",
                    _categories.Select(category => new XElement("Category",
                        new XAttribute("name", category.Name),
                        new XAttribute("hotkey", category.Hotkey == '\0' ? String.Empty : category.Hotkey.ToString()))));
                // Sorting makes the excluded list come out in the same order on every save,
                // whatever the order the names were added in.
                XElement excludedCategories = new XElement("ExcludedCategories",
                    _excludedCategoryNames.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ThenBy(name => name, StringComparer.Ordinal).Select(name => new XElement("Category", new XAttribute("name", name))));

                XDocument document = new XDocument(new XElement("VibeSorterSession",
                    new XAttribute("version", "1"),
                    new XAttribute("application", "video"),
                    new XElement("LastFile", lastFile),
                    categories,
                    excludedCategories));
                // The full document is written to the temporary file first, so a failed write
                // leaves the existing settings file as it was.
                document.Save(temporaryPath);
                ReplaceFile(temporaryPath, _sessionFilePath);
                // A successful save re-arms the error message, so the next failure is shown again.
                _sessionSaveErrorShown = false;
            }
            catch (Exception ex)
            {
                TryDeleteFile(temporaryPath);
                // The form passes false while closing, so a failed final save does not show a
                // message box during shutdown.
                if (notifyOnError && !_sessionSaveErrorShown)
                {
                    _sessionSaveErrorShown = true;
                    MessageBox.Show(
                        "Не удалось сохранить настройки текущей сессии в выбранной папке.\nПосле закрытия программы позиция и категории могут быть потеряны.\n\nТехническая причина: " + ex.Message,
                        "Ошибка сохранения настроек",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Puts the new settings file in place. It uses a plain move when there is no old file and
        /// File.Replace when there is one. If Replace throws PlatformNotSupportedException or
        /// IOException, it falls back to copying over the target and deleting the source.
        /// </summary>
        private static void ReplaceFile(String sourcePath, String targetPath)
        {
            if (!File.Exists(targetPath))
            {
                File.Move(sourcePath, targetPath);
                return;
            }

            try
            {
                File.Replace(sourcePath, targetPath, null);
            }
            catch (PlatformNotSupportedException)
            {
                // The fallback writes the target in place and then removes the temporary file.
                File.Copy(sourcePath, targetPath, true);
                File.Delete(sourcePath);
            }
            catch (IOException)
            {
                File.Copy(sourcePath, targetPath, true);
                File.Delete(sourcePath);
            }
        }

        /// <summary>
        /// Best-effort cleanup of a temporary file. Any error is ignored so it cannot hide the
        /// error that led here.
        /// </summary>
        private static void TryDeleteFile(String path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks a category name for use as a single folder name directly inside the working
        /// directory. It rejects blanks, "." and "..", trailing dots or spaces, invalid file-name
        /// characters, path separators, rooted paths, reserved device names, and the settings
        /// file's own name.
        /// </summary>
        private Boolean TryValidateCategoryName(String name, out String error)
        {
            error = null;
            if (String.IsNullOrWhiteSpace(name))
            {
                error = "Введите название категории.";
                return false;
            }

            // A name ending in "." or " " is rejected, so "Cats." or "Cats " never reaches the
            // file system.
            if (name == "." || name == ".." || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal)
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOf(Path.DirectorySeparatorChar) >= 0
                || name.IndexOf(Path.AltDirectorySeparatorChar) >= 0 || Path.IsPathRooted(name))
            {
                error = "Название категории содержит недопустимые символы или окончание.";
                return false;
            }

            // Only the part before the first dot is checked, with trailing spaces removed. For
            // example, "com3.txt" becomes "COM3" and is rejected, as are "nul.mp4" and "con ".
            String normalized = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            // COM and LPT names are reserved only with the numbers 1 to 9. "COM3" is rejected,
            // while "COM0", "COM10" and plain "COM" are allowed.
            if (normalized == "CON" || normalized == "PRN" || normalized == "AUX" || normalized == "NUL"
                || (normalized.StartsWith("COM", StringComparison.Ordinal) && IsReservedDeviceNumber(normalized.Substring(3)))
                || (normalized.StartsWith("LPT", StringComparison.Ordinal) && IsReservedDeviceNumber(normalized.Substring(3))))
            {
                error = "Это название зарезервировано Windows. Выберите другое название категории.";
                return false;
            }

            // Keeps a category folder from taking the settings file's name in the working
            // directory.
            if (String.Equals(name, SessionFileName, StringComparison.OrdinalIgnoreCase))
            {
                error = "Название категории совпадает с именем файла настройки.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only for text that parses as an integer from 1 to 9, so "3" passes and "10", "0"
        /// and "" fail.
        /// </summary>
        private static Boolean IsReservedDeviceNumber(String text)
        {
            Int32 number;
            return Int32.TryParse(text, out number) && number >= 1 && number <= 9;
        }

        /// <summary>
        /// Resolves the category folder to a full path. It fails unless that path lies under the
        /// working directory, with the comparison ignoring case. Any path error from the framework
        /// is returned as a message instead of thrown.
        /// </summary>
        private Boolean TryGetSafeCategoryPath(String categoryName, out String categoryPath, out String error)
        {
            categoryPath = null;
            error = null;
            if (String.IsNullOrEmpty(_currentDirectory))
            {
                error = "Сначала выберите папку с видео.";
                return false;
            }

            try
            {
                String workingRoot = Path.GetFullPath(_currentDirectory);
                // A trailing separator is added so that the prefix test below matches whole folder
                // names. Without it a root of "Videos" would also match a sibling folder
                // "VideosOld".
                if (!workingRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) && !workingRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    workingRoot = workingRoot + Path.DirectorySeparatorChar;
                }

                // For example, a root of "X:\Videos\" and the name "Cats" resolve to
                // "X:\Videos\Cats", which starts with the root and is accepted.
                String combinedPath = Path.GetFullPath(Path.Combine(workingRoot, categoryName));
                if (!combinedPath.StartsWith(workingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Папка категории должна находиться внутри папки сортировки.";
                    return false;
                }

                categoryPath = combinedPath;
                return true;
            }
            catch (Exception ex)
            {
                error = "Некорректный путь категории.\n\nТехническая причина: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the plain target path when it is free. Otherwise it appends " (1)", " (2)" and
        /// so on before the extension until neither a file nor a folder has that name. For example,
        /// if "clip.mp4" and "clip (1).mp4" exist, the result is "clip (2).mp4".
        /// </summary>
        private static String GetAvailableTargetPath(String directory, String fileName)
        {
            String target = Path.Combine(directory, fileName);
            if (!File.Exists(target) && !Directory.Exists(target))
            {
                return target;
            }

            String name = Path.GetFileNameWithoutExtension(fileName);
            String extension = Path.GetExtension(fileName);
            Int32 counter = 1;
            do
            {
                target = Path.Combine(directory, name + " (" + counter.ToString() + ")" + extension);
                counter++;
            }
            while (File.Exists(target) || Directory.Exists(target));

            return target;
        }

        /// <summary>
        /// Enables or disables the controls from two facts: whether there is a current video, and
        /// whether a move is running. Browse stays enabled except during a move, while the editor,
        /// arrows, playback controls and category buttons all need a current video and no move. The
        /// arrows are hidden, not just disabled, when there is no video.
        /// </summary>
        private void UpdateControlState()
        {
            Boolean hasCurrentVideo = _videoFiles.Count > 0 && _currentIndex >= 0 && _currentIndex < _videoFiles.Count;
            Boolean canOperate = hasCurrentVideo && !_fileOperationInProgress;
            _browseButton.Enabled = !_fileOperationInProgress;
            _categoryTextBox.Enabled = canOperate;
            _hotkeyTextBox.Enabled = canOperate;
            _addCategoryButton.Enabled = canOperate;
            _previousButton.Visible = hasCurrentVideo;
            _nextButton.Visible = hasCurrentVideo;
            _previousButton.Enabled = canOperate;
            _nextButton.Enabled = canOperate;
            _playPauseButton.Enabled = canOperate;
            _seekBar.Enabled = canOperate;
            _volumeBar.Enabled = canOperate;

            foreach (CategoryDefinition category in _categories)
            {
                category.Button.Enabled = canOperate;
            }

            UpdateArrowPositions();
        }

        /// <summary>
        /// Shows the current file's name and its 1-based position, such as "3 из 12" for index 2 of
        /// 12. Both labels are blanked when there is no current video.
        /// </summary>
        private void UpdateCounter()
        {
            if (_currentIndex >= 0 && _currentIndex < _videoFiles.Count)
            {
                _fileNameLabel.Text = Path.GetFileName(_videoFiles[_currentIndex]);
                _counterLabel.Text = (_currentIndex + 1).ToString() + " из " + _videoFiles.Count.ToString();
            }
            else
            {
                _fileNameLabel.Text = String.Empty;
                _counterLabel.Text = String.Empty;
            }
        }

        /// <summary>
        /// Returns the form to the state it has before any folder is opened. The player is cleared,
        /// the categories removed, the file list and folder paths dropped, and the path box shows
        /// its placeholder again.
        /// </summary>
        private void ResetSession()
        {
            ClearVideoPlayer();
            ClearCategories();
            _videoFiles.Clear();
            _currentDirectory = null;
            _sessionFilePath = null;
            _excludedCategoryNames.Clear();
            _sessionSaveErrorShown = false;
            _autoPlayEnabled = false;
            _hasActiveSession = false;
            ResetPlaceholder(_pathTextBox);
            UpdateControlState();
        }

        /// <summary>
        /// Removes and disposes the button of every category, then empties both the category list
        /// and the hotkey index. Category folders on disk are left in place.
        /// </summary>
        private void ClearCategories()
        {
            foreach (CategoryDefinition category in _categories)
            {
                _categoryFlowPanel.Controls.Remove(category.Button);
                category.Button.Dispose();
            }

            _categories.Clear();
            _hotkeyCategories.Clear();
            UpdateCategoryRowHeight();
            UpdateCategoriesPlaceholder();
        }

        private void RefreshCategoryButtonColors()
        {
            for (Int32 i = 0; i < _categories.Count; i++)
            {
                _categories[i].Button.BackColor = CategoryColors[i % CategoryColors.Length];
            }
        }

        /// <summary>
        /// The hint label is shown and raised above the flow panel only while there are no
        /// categories.
        /// </summary>
        private void UpdateCategoriesPlaceholder()
        {
            Boolean visible = _categories.Count == 0;
            _categoriesPlaceholder.Visible = visible;
            if (visible)
            {
                _categoriesPlaceholder.BringToFront();
            }
        }

        /// <summary>
        /// Grows or shrinks the category row to fit the buttons on as many lines as they need,
        /// never going below the measured minimum. All buttons are assumed to have the size of the
        /// first one. The height is applied only when it changes by more than half a pixel.
        /// </summary>
        private void UpdateCategoryRowHeight()
        {
            // Bails out during reentry and while the interface is still being built, when the
            // layout or flow panel does not exist yet.
            if (_updatingCategoryHeight || _mainLayout == null || _categoryFlowPanel == null)
            {
                return;
            }

            try
            {
                _updatingCategoryHeight = true;

                Int32 defaultHeight = Math.Max(DefaultCategoryRowHeight, _minimumCategoryRowHeight);
                Int32 requiredHeight = defaultHeight;

                if (_categories.Count > 0 && _categoryFlowPanel.ClientSize.Width > 0)
                {
                    // The flow panel is laid out first so the first button's size and margin are
                    // final before they are measured.
                    _categoryFlowPanel.PerformLayout();

                    Button firstButton = _categories[0].Button;
                    Int32 buttonColumnWidth = firstButton.Width + firstButton.Margin.Horizontal;
                    Int32 buttonRowHeight = firstButton.Height + firstButton.Margin.Vertical;
                    // For example, a 500 px wide panel and 115 px buttons with 3 px margins on
                    // each side (121 px per column) give 4 columns. Nine categories then need (9 +
                    // 3) / 4 = 3 rows.
                    Int32 columns = Math.Max(1, _categoryFlowPanel.ClientSize.Width / Math.Max(1, buttonColumnWidth));
                    Int32 rows = (_categories.Count + columns - 1) / columns;

                    // If the overhead was not measured at startup, it is measured now from the
                    // current row height.
                    Int32 overhead = _categoryLayoutOverhead;
                    if (overhead <= 0)
                    {
                        Int32[] currentHeights = _mainLayout.GetRowHeights();
                        overhead = Math.Max(0, currentHeights[2] - _categoryFlowPanel.ClientSize.Height);
                    }

                    // Continuing the example, with 32 px buttons plus 6 px vertical margin and an
                    // overhead of 20, the row needs 20 + 3 × 38 = 134 px, which is more than the
                    // default 80.
                    requiredHeight = Math.Max(defaultHeight, overhead + rows * buttonRowHeight);
                }

                // The half-pixel tolerance avoids re-running the layout, and triggering the Resize
                // handler again, when nothing has really changed.
                if (Math.Abs(_mainLayout.RowStyles[2].Height - requiredHeight) > 0.5F)
                {
                    _mainLayout.RowStyles[2].Height = requiredHeight;
                    _mainLayout.PerformLayout();
                    _categoryFlowPanel.PerformLayout();
                }
            }
            finally
            {
                _updatingCategoryHeight = false;
            }
        }

        /// <summary>
        /// Centres both arrows vertically, 10 px in from the left and right edges of the video
        /// panel, and raises them above the video and placeholder. The right arrow never moves left
        /// of x = 10 on a very narrow panel.
        /// </summary>
        private void UpdateArrowPositions()
        {
            if (_videoSurfacePanel == null || _previousButton == null || _nextButton == null)
            {
                return;
            }

            Int32 top = Math.Max(0, _videoSurfacePanel.ClientSize.Height / 2 - _previousButton.Height / 2);
            _previousButton.Location = new Point(10, top);
            _nextButton.Location = new Point(Math.Max(10, _videoSurfacePanel.ClientSize.Width - _nextButton.Width - 10), top);
            _previousButton.BringToFront();
            _nextButton.BringToFront();
        }

        /// <summary>
        /// Accepts one letter or digit that has a physical key, stores it in upper case and
        /// replaces anything already in the box. Control characters such as Backspace are passed
        /// through. Every other key is swallowed.
        /// </summary>
        private void HotkeyTextBox_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // Letting control characters through keeps Backspace and similar keys working to clear
            // the box.
            if (Char.IsControl(e.KeyChar))
            {
                return;
            }

            Char hotkey = Char.ToUpperInvariant(e.KeyChar);
            if (!Char.IsLetterOrDigit(hotkey) || GetPhysicalKey(hotkey) == Keys.None)
            {
                e.Handled = true;
                return;
            }

            // The text is set here and the key press is marked handled, so the upper-case form
            // replaces the typed character instead of being added after it.
            SetTextBoxValue(_hotkeyTextBox, hotkey.ToString());
            _hotkeyTextBox.SelectionStart = _hotkeyTextBox.Text.Length;
            e.Handled = true;
        }

        /// <summary>
        /// Converts stored or typed text to one upper-case hotkey character. It returns '\0',
        /// meaning no hotkey, for blank text or for a first character that is not a letter or digit
        /// or has no physical key.
        /// </summary>
        private Char NormalizeHotkey(String text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return '\0';
            }

            Char hotkey = Char.ToUpperInvariant(text.Trim()[0]);
            return Char.IsLetterOrDigit(hotkey) && GetPhysicalKey(hotkey) != Keys.None ? hotkey : '\0';
        }

        /// <summary>
        /// Turns a pressed key into a category hotkey character. If the key's mapped character
        /// belongs to a registered category, that character wins. Otherwise A–Z give Latin letters,
        /// and both the top-row and keypad digits give '0'–'9'. Any other key gives '\0'.
        /// </summary>
        private Char GetPressedHotkey(Keys keyData)
        {
            // Modifier bits are masked off, so Shift+A is read as A.
            Int32 keyCode = (Int32)(keyData & Keys.KeyCode);
            Char mapped;
            // The mapped character is used only when some category is bound to it. Pressing Q with
            // no category on its mapped character therefore falls through and returns 'Q'.
            if (RussianKeyboardMap.TryGetValue((Keys)keyCode, out mapped) && _hotkeyCategories.ContainsKey(mapped))
            {
                return mapped;
            }

            if (keyCode >= (Int32)Keys.A && keyCode <= (Int32)Keys.Z)
            {
                return (Char)('A' + (keyCode - (Int32)Keys.A));
            }

            if (keyCode >= (Int32)Keys.D0 && keyCode <= (Int32)Keys.D9)
            {
                return (Char)('0' + (keyCode - (Int32)Keys.D0));
            }

            // Keypad digits resolve to the same character as the top-row digits, so NumPad3 and D3
            // both give '3'.
            if (keyCode >= (Int32)Keys.NumPad0 && keyCode <= (Int32)Keys.NumPad9)
            {
                return (Char)('0' + (keyCode - (Int32)Keys.NumPad0));
            }

            return '\0';
        }

        /// <summary>
        /// Finds the key that produces a hotkey character. It checks RussianKeyboardMap first, then
        /// A–Z and 0–9, and returns Keys.None when no key produces it. Digits always resolve to the
        /// top-row keys.
        /// </summary>
        private static Keys GetPhysicalKey(Char hotkey)
        {
            foreach (KeyValuePair<Keys, Char> item in RussianKeyboardMap)
            {
                if (item.Value == hotkey)
                {
                    return item.Key;
                }
            }

            if (hotkey >= 'A' && hotkey <= 'Z')
            {
                return (Keys)((Int32)Keys.A + (hotkey - 'A'));
            }

            if (hotkey >= '0' && hotkey <= '9')
            {
                return (Keys)((Int32)Keys.D0 + (hotkey - '0'));
            }

            return Keys.None;
        }

        /// <summary>
        /// A category with a hotkey is labelled with that key, for example "Cats [C]". One without
        /// a hotkey shows just its name.
        /// </summary>
        private static String GetCategoryButtonText(CategoryDefinition category)
        {
            return category.Hotkey == '\0' ? category.Name : category.Name + " [" + category.Hotkey + "]";
        }

        /// <summary>
        /// Modal end-of-list dialog with a message, a donation link and an OK button. It is
        /// disposed when closed, which also disposes its child controls.
        /// </summary>
        private void ShowCompletedDialog()
        {
            using (Form dialog = CreateInformationDialog("Список просмотрен", new Size(520, 230)))
            {
                Label labelMain = new Label();
                labelMain.Text = "Вы достигли конца списка видео.";
                labelMain.Font = new Font("Segoe UI", 13.0F, FontStyle.Bold);
                labelMain.ForeColor = Color.FromArgb(40, 40, 40);
                labelMain.Location = new Point(24, 22);
                labelMain.Size = new Size(470, 32);

                Label labelInfo = new Label();
                labelInfo.Text = "Если программа была вам полезна и помогла решить задачу —\nподдержите автора.";
                labelInfo.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                labelInfo.ForeColor = Color.FromArgb(60, 60, 60);
                labelInfo.Location = new Point(26, 70);
                labelInfo.Size = new Size(460, 48);

                LinkLabel donateLink = new LinkLabel();
                donateLink.Text = DonateUrl;
                donateLink.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                donateLink.LinkColor = Color.Green;
                donateLink.ActiveLinkColor = Color.DarkGreen;
                donateLink.VisitedLinkColor = Color.Green;
                donateLink.Location = new Point(26, 125);
                donateLink.Size = new Size(460, 24);
                donateLink.LinkClicked += delegate { OpenUrl(DonateUrl); };

                Button okButton = CreateDialogButton(dialog);
                dialog.Controls.Add(labelMain);
                dialog.Controls.Add(labelInfo);
                dialog.Controls.Add(donateLink);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = okButton;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Modal About dialog. The icon bitmap is disposed together with the dialog when the dialog
        /// closes.
        /// </summary>
        private void ShowAboutDialog()
        {
            using (Bitmap iconBitmap = LoadAboutIcon())
            using (Form dialog = CreateInformationDialog("О программе", new Size(550, 315)))
            {
                PictureBox iconBox = new PictureBox();
                iconBox.Location = new Point(24, 22);
                iconBox.Size = new Size(48, 48);
                iconBox.BackColor = Color.Transparent;
                iconBox.Paint += delegate(Object sender, PaintEventArgs e)
                {
                    // LoadAboutIcon can return null when neither the resource nor the form icon is
                    // available, and then nothing is drawn.
                    if (iconBitmap == null)
                    {
                        return;
                    }

                    e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    e.Graphics.DrawImage(iconBitmap, iconBox.ClientRectangle);
                };

                Label labelTitle = new Label();
                labelTitle.Text = ProductTitle;
                labelTitle.Font = new Font("Segoe UI", 16.0F, FontStyle.Bold);
                labelTitle.ForeColor = Color.FromArgb(40, 40, 40);
                labelTitle.Location = new Point(84, 22);
                labelTitle.Size = new Size(440, 34);

                Label labelVersion = new Label();
                labelVersion.Text = "Версия " + ProductVersion;
                labelVersion.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                labelVersion.ForeColor = Color.FromArgb(80, 80, 80);
                labelVersion.Location = new Point(86, 56);
                labelVersion.Size = new Size(438, 24);

                Label labelDescription = new Label();
                labelDescription.Text = "Программа для быстрой сортировки видео по категориям.\nСоздайте категории и распределяйте видео одним кликом.\nБесплатна для личного некоммерческого использования.";
                labelDescription.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                labelDescription.ForeColor = Color.FromArgb(60, 60, 60);
                labelDescription.Location = new Point(28, 98);
                labelDescription.Size = new Size(500, 65);

                Label labelCopyright = new Label();
                labelCopyright.Text = "© 2026 Example Author. Все права защищены.";
                labelCopyright.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                labelCopyright.ForeColor = Color.FromArgb(60, 60, 60);
                labelCopyright.Location = new Point(28, 185);
                labelCopyright.AutoSize = true;
                labelCopyright.Visible = true;

                LinkLabel siteLink = new LinkLabel();
                siteLink.Text = ProgramSiteUrl;
                siteLink.Font = new Font("Segoe UI", 10.0F, FontStyle.Regular);
                siteLink.LinkColor = Color.Blue;
                siteLink.ActiveLinkColor = Color.DarkBlue;
                siteLink.VisitedLinkColor = Color.Blue;
                siteLink.Location = new Point(28, 210);
                siteLink.AutoSize = true;
                siteLink.LinkClicked += delegate { OpenUrl(ProgramSiteUrl); };

                Button okButton = CreateDialogButton(dialog);

                dialog.Controls.Add(iconBox);
                dialog.Controls.Add(labelTitle);
                dialog.Controls.Add(labelVersion);
                dialog.Controls.Add(labelDescription);
                dialog.Controls.Add(labelCopyright);
                dialog.Controls.Add(siteLink);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = okButton;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Creates a fixed-size, white, DPI-scaled dialog centred on this form, with no minimise or
        /// maximise buttons. It uses the main form's icon, and shows it only when that icon exists.
        /// </summary>
        private Form CreateInformationDialog(String title, Size clientSize)
        {
            Form dialog = new Form();
            dialog.Text = title;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowIcon = this.Icon != null;
            dialog.ShowInTaskbar = false;
            dialog.BackColor = Color.White;
            dialog.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            dialog.AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            dialog.AutoScaleMode = AutoScaleMode.Dpi;
            dialog.ClientSize = clientSize;
            dialog.Icon = this.Icon;
            return dialog;
        }

        /// <summary>
        /// Places a 100×32 OK button 24 px in from the right edge and 20 px up from the bottom. For
        /// a 520×230 dialog it sits at (396, 178).
        /// </summary>
        private static Button CreateDialogButton(Form dialog)
        {
            Button button = new Button();
            button.Text = "ОК";
            button.Size = new Size(100, 32);
            button.Location = new Point(dialog.ClientSize.Width - 124, dialog.ClientSize.Height - 52);
            button.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            button.DialogResult = DialogResult.OK;
            button.UseVisualStyleBackColor = true;
            return button;
        }

        /// <summary>
        /// Opens a link through the shell, which passes it to the system's default handler. Any
        /// failure is reported with the link text instead of being thrown.
        /// </summary>
        private void OpenUrl(String url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть ссылку:\n" + url + "\n\nТехническая причина: " + ex.Message, "Ошибка открытия ссылки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sets the window icon from the embedded resource, or if that resource is missing, from
        /// the icon associated with the executable. If both fail, the default icon is kept.
        /// </summary>
        private void LoadApplicationIcon()
        {
            try
            {
                using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream(ApplicationIconResourceName))
                {
                    if (stream != null)
                    {
                        using (Icon icon = new Icon(stream))
                        {
                            // The loaded icon is cloned because the original is disposed together
                            // with its stream when the using blocks end.
                            this.Icon = (Icon)icon.Clone();
                            return;
                        }
                    }
                }

                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a new bitmap for the About dialog. It is taken from the embedded image resource
        /// if present, otherwise from the form icon, and is null if neither exists. The caller owns
        /// the result and must dispose it.
        /// </summary>
        private Bitmap LoadAboutIcon()
        {
            try
            {
                using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream(AboutIconResourceName))
                {
                    if (stream != null)
                    {
                        using (Image image = Image.FromStream(stream))
                        {
                            // The image is copied into a new Bitmap because an image loaded from a
                            // stream needs that stream to stay open, and the stream here is closed
                            // when the using block ends.
                            return new Bitmap(image);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return this.Icon == null ? null : this.Icon.ToBitmap();
        }

        /// <summary>
        /// Makes a text box show grey italic hint text while empty. The hint is cleared on Enter
        /// and restored on Leave if the box is left blank. The italic font created here belongs to
        /// the box and is disposed along with it.
        /// </summary>
        private static void ConfigurePlaceholder(TextBox textBox, String placeholder)
        {
            PlaceholderInfo info = new PlaceholderInfo(placeholder, textBox.Font, new Font(textBox.Font, FontStyle.Italic));
            textBox.Tag = info;

            textBox.Enter += delegate
            {
                // Only the exact hint text is cleared, so text the user typed stays when they
                // return to the box.
                if (textBox.Text == info.Text)
                {
                    SetTextBoxValue(textBox, String.Empty);
                }
            };
            textBox.Leave += delegate
            {
                if (String.IsNullOrWhiteSpace(textBox.Text))
                {
                    ResetPlaceholder(textBox);
                }
            };
            textBox.Disposed += delegate { info.PlaceholderFont.Dispose(); };
            ResetPlaceholder(textBox);
        }

        /// <summary>
        /// Shows the hint in grey italics. Boxes without placeholder info are left unchanged.
        /// </summary>
        private static void ResetPlaceholder(TextBox textBox)
        {
            PlaceholderInfo info = textBox.Tag as PlaceholderInfo;
            if (info == null)
            {
                return;
            }

            textBox.Text = info.Text;
            textBox.ForeColor = Color.Gray;
            textBox.Font = info.PlaceholderFont;
        }

        /// <summary>
        /// Shows a real value in black with the normal font, and treats null as empty. For boxes
        /// with placeholder info, this switches the box out of hint mode.
        /// </summary>
        private static void SetTextBoxValue(TextBox textBox, String value)
        {
            PlaceholderInfo info = textBox.Tag as PlaceholderInfo;
            textBox.Text = value ?? String.Empty;
            textBox.ForeColor = Color.Black;
            if (info != null)
            {
                textBox.Font = info.NormalFont;
            }
        }

        /// <summary>
        /// Text equal to the hint counts as empty. Anything else is returned trimmed.
        /// </summary>
        private static String GetTextBoxValue(TextBox textBox, String placeholder)
        {
            return textBox.Text == placeholder ? String.Empty : textBox.Text.Trim();
        }

        /// <summary>
        /// Moves focus to the hidden panel so later key presses reach ProcessCmdKey's hotkey
        /// handling instead of a button or track bar.
        /// </summary>
        private void ReturnFocusToMainPanel()
        {
            if (_focusPanel == null || _focusPanel.IsDisposed)
            {
                return;
            }

            _focusPanel.Focus();
            this.ActiveControl = _focusPanel;
        }

        /// <summary>
        /// Clamps a value into [minimum, maximum]. For example, Clamp(5, 0, 3) is 3 and Clamp(-1,
        /// 0, 3) is 0. These overloads assume minimum ≤ maximum.
        /// </summary>
        private static Int32 Clamp(Int32 value, Int32 minimum, Int32 maximum)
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

        private static Int64 Clamp(Int64 value, Int64 minimum, Int64 maximum)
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

        private static Double Clamp(Double value, Double minimum, Double maximum)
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
        /// Handles window-wide keys. While a text box has focus, keys go to it as usual. Otherwise
        /// Left and Right navigate, and a category hotkey moves the current file. Keys with Ctrl or
        /// Alt, and keys with no matching hotkey, go to the default handling.
        /// </summary>
        protected override Boolean ProcessCmdKey(ref Message message, Keys keyData)
        {
            // Typing in the name or hotkey box must not step through files or move them, so every
            // key goes to the box.
            if (this.ActiveControl is TextBox)
            {
                return base.ProcessCmdKey(ref message, keyData);
            }

            // Only the bare arrow keys navigate. With Shift or another modifier, keyData no longer
            // equals Keys.Left or Keys.Right.
            if (keyData == Keys.Left)
            {
                PreviousButton_Click(null, EventArgs.Empty);
                return true;
            }

            if (keyData == Keys.Right)
            {
                NextButton_Click(null, EventArgs.Empty);
                return true;
            }

            // Shortcuts with Ctrl or Alt are left to the framework. Shift alone is still allowed,
            // because GetPressedHotkey masks it off.
            if ((keyData & (Keys.Control | Keys.Alt)) != Keys.None)
            {
                return base.ProcessCmdKey(ref message, keyData);
            }

            // A hotkey is consumed only when it names a category, there is at least one file, and
            // no move is running. Otherwise the key goes on to the default handling.
            Char hotkey = GetPressedHotkey(keyData);
            CategoryDefinition category;
            if (hotkey != '\0' && _hotkeyCategories.TryGetValue(hotkey, out category) && !_fileOperationInProgress && _videoFiles.Count > 0)
            {
                MoveCurrentVideoToCategory(category);
                return true;
            }

            return base.ProcessCmdKey(ref message, keyData);
        }

        /// <summary>
        /// Closing is refused while a move is in progress. Otherwise, once the base handlers have
        /// let the close go ahead, the timer is stopped, the player released and the session saved
        /// without error messages.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-move could leave the file list and the folder out of step, so the user
            // is told to wait.
            if (_fileOperationInProgress)
            {
                e.Cancel = true;
                MessageBox.Show("Дождитесь завершения перемещения текущего видео.", "Операция выполняется", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Base handlers, including Closing event subscribers, run first. Cleanup is skipped if
            // any of them cancels.
            base.OnFormClosing(e);
            if (e.Cancel)
            {
                return;
            }

            _playbackTimer.Stop();
            StopCurrentVideo();
            // Saved with notifyOnError false, so a failed write does not show a message box during
            // shutdown.
            SaveSession(false);
        }

        /// <summary>
        /// Releases the timer, the player and the tooltip once. The flag stops a second Dispose
        /// call from disposing them again.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing && !_resourcesDisposed)
            {
                _resourcesDisposed = true;
                if (_playbackTimer != null)
                {
                    _playbackTimer.Stop();
                    _playbackTimer.Dispose();
                }
                if (_player != null)
                {
                    _player.Dispose();
                }
                _toolTip.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
