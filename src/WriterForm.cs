/*
 * Declares the native Windows calls, constants and per-window state for the main writing window, a
 * partial class whose other parts hold the behaviour. The user32 and kernel32 imports cover a
 * low-level keyboard hook (install, pass on, remove), foreground and child window checks,
 * asynchronous key-state reads and message posting. The instance fields hold the editor, toolbars,
 * timers, audio and recording controls, and the flags and counters for announcements, goals, page
 * layout, Markdown and transcripts. A few static fields are shared by every open window. The
 * one-argument constructor passes null as the second argument to the two-argument overload.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// With SetLastError set, a failed hook install leaves its Win32 error code readable
        /// through Marshal.GetLastWin32Error. The hook id passed here is WhKeyboardLl, and the
        /// callback delegate must stay referenced for as long as the hook is installed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

        /// <summary>
        /// Removes a hook installed by SetWindowsHookEx; the handle should not be used after it is
        /// unhooked.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        /// <summary>
        /// Passes a hooked keyboard event on to the next hook in the chain, with the same code,
        /// wParam and lParam the callback received.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Answers whether one window handle is a child or descendant of another, for example
        /// whether the foreground window belongs to this form.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr parent, IntPtr child);

        /// <summary>
        /// The high-order bit of the returned short is set while the key is down, so a negative
        /// result means the key is currently held.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(Keys key);

        /// <summary>
        /// Supplies the module handle argument that SetWindowsHookEx takes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        /// <summary>
        /// Queues a message to a window and returns without waiting for it to be processed, unlike
        /// SendMessage.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The display font size range: 12 at the low end, 34 at the high end.
        /// </summary>
        internal const float MinimumDisplayFontSize = 12f;
        internal const float MaximumDisplayFontSize = 34f;
        /// <summary>
        /// The Win32 id for a low-level keyboard hook (WH_KEYBOARD_LL). The four message ids below
        /// are the wParam values that hook callbacks receive for ordinary and Alt-modified key
        /// presses and releases.
        /// </summary>
        private const int WhKeyboardLl = 13;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        /// <summary>
        /// A mask of the three styles that are announced. For example, Bold | Strikeout masked with
        /// it gives Bold, because Strikeout is not in the mask.
        /// </summary>
        private const FontStyle AnnouncedStyles = FontStyle.Bold |
            FontStyle.Italic | FontStyle.Underline;
        /// <summary>
        /// Non-printing control characters, distinct from anything typed as ordinary text.
        /// </summary>
        internal const char CueStart = '\u0001';
        internal const char CueEnd = '\u0002';
        private const int NvdaTonesFlag = 16;
        private readonly MenuStrip menu = new MenuStrip();
        private readonly ToolStrip writingToolbar = new ToolStrip();
        private readonly PaperCanvas canvas = new PaperCanvas();
        private readonly AccessibleRichTextBox editor = new AccessibleRichTextBox();
        private readonly AccessibleStatusStrip status = new AccessibleStatusStrip();
        private readonly ToolStripStatusLabel countLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel targetLabel = new ToolStripStatusLabel();
        private readonly ToolStripProgressBar progress = new ToolStripProgressBar();
        private ContextMenuStrip editorContext = new ContextMenuStrip();
        private readonly List<Panel> pageMarkers = new List<Panel>();
        private readonly System.Windows.Forms.Timer annotationTimer = new System.Windows.Forms.Timer { Interval = 400 };
        private readonly System.Windows.Forms.Timer documentRefreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private readonly Panel audioPanel = new Panel();
        private readonly Label audioLabel = new Label();
        private readonly Button audioPlayButton = new Button();
        private readonly Button audioPauseButton = new Button();
        private readonly Button audioVolumeUpButton = new Button();
        private readonly Button audioVolumeDownButton = new Button();
        private readonly Button audioEjectButton = new Button();
        private readonly AudioPlayer audioPlayer = new AudioPlayer();
        private readonly TypingSoundPlayer typingSoundPlayer = new TypingSoundPlayer();
        private DocumentMeta meta = new DocumentMeta();
        private string currentPath;
        private string audioPath;
        private string audioName;
        private bool audioTemporary;
        private bool modified;
        private bool loading;
        private bool focusMode;
        private bool readMode;
        private int previousLength;
        private string previousText;
        private bool wordReached;
        private bool charReached;
        private bool charSpaceReached;
        private bool lineReached;
        private bool cardReached;
        private readonly Queue<string> goalWarnings = new Queue<string>();
        private bool goalWarningShowing;
        private int activeTargetKind;
        private bool bookmarkNavigationPending;
        private FindReplaceDialog findDialog;
        private ToolStripMenuItem showCommentContext;
        private ToolStripMenuItem showFootnoteContext;
        private ToolStripMenuItem deleteCommentContext;
        private ToolStripMenuItem deleteFootnoteContext;
        private ToolStripMenuItem downloadUpdateItem;
        private ToolStripMenuItem typewriterSoundItem;
        private ToolStripMenuItem brailleSoundItem;
        private ToolStripMenuItem card1800Item;
        private ToolStripMenuItem card1500Item;
        private ToolStripMenuItem announceNewLineItem;
        private ToolStripMenuItem darkModeItem;
        private ToolStripMenuItem dyslexiaModeItem;
        private UpdateCheckResult availableUpdate;
        private UpdateCheckResult downloadingUpdate;
        private BackgroundWorker updateWorker;
        private WebClient updateDownloader;
        private int lastCommentAnnouncement;
        private int lastFootnoteAnnouncement;
        private bool selectionMode;
        private bool spacedWriting;
        private bool closingForUpdate;
        private bool changingTypingSoundSetting;
        private int selectionAnchor;
        private int lineSelectionAnchor;
        private int lineSelectionActive;
        private int lastAnnouncedPage;
        private int lastAnnouncedLine;
        private bool shiftSoundDown;
        private bool typingEditPending;
        private bool simpleEditPending;
        private int pendingEditStart;
        private Keys pendingEditKey;
        private bool writingSessionLogged;
        private PageMap pageMap;
        private ToolStripButton darkModeButton;
        private ToolStripButton dyslexiaModeButton;
        /// <summary>
        /// These three statics are shared by every open window, so an update check or download in
        /// one window is visible to all the others.
        /// </summary>
        private static Mutex automaticUpdateCheckGate;
        private static bool updateDownloading;
        private static bool updateInstallerStarted;
        /// <summary>
        /// Holding the hook callback in a field keeps the delegate reachable. Without it, the
        /// garbage collector could free the delegate while native code still calls it.
        /// </summary>
        private LowLevelKeyboardProc menuKeyboardProc;
        private IntPtr menuKeyboardHook;
        private bool menuAltDown;
        private ToolStripMenuItem activeTopMenu;
        /// <summary>
        /// Records which top-level menu and which drop-down index the keyboard hook is tracking,
        /// together with the Alt state held in menuAltDown.
        /// </summary>
        private int activeDropDownIndex;
        private string markdownImportDirectory;

        /// <summary>
        /// A static counter shared across windows; each instance keeps its own copy in the readonly
        /// documentNumber.
        /// </summary>
        private static int nextDocumentNumber;
        private readonly int documentNumber = ++nextDocumentNumber;
        private readonly ToolStrip documentBar = new ToolStrip();
        private readonly ToolStripDropDownButton documentPicker = new ToolStripDropDownButton();
        private readonly System.Windows.Forms.Timer recoveryTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        private RecoverySession recoverySession;
        /// <summary>
        /// Two sessions are kept: the one this window writes to and the one it was restored from,
        /// if any.
        /// </summary>
        private RecoverySession recoveredSession;
        private bool recoveryErrorAnnounced;
        private ToolStripMenuItem plainWritingItem;
        private ToolStripMenuItem markdownItem;
        private ToolStripMenuItem wordWrapItem;
        private bool changingWordWrapSetting;
        /// <summary>
        /// Menu items collected in a list so they can be handled together as a group.
        /// </summary>
        private readonly List<ToolStripMenuItem> pandocOnlyMenuItems = new List<ToolStripMenuItem>();
        private MarkdownDocument parsedMarkdown;
        private string lastHeadingContext;
        private int textVersion;
        private int parsedMarkdownVersion;
        /// <summary>
        /// The inline style items are keyed by FontStyle, so each style maps to at most one menu
        /// item.
        /// </summary>
        private readonly InlineFormattingSession inlineFormatting = new InlineFormattingSession();
        private readonly Dictionary<FontStyle, ToolStripMenuItem> inlineStyleItems = new Dictionary<FontStyle, ToolStripMenuItem>();
        private bool editingInlineMarkup;
        private Panel pageEditorHost;
        private RichTextBox pageRenderer;
        /// <summary>
        /// Cached page bitmaps keyed by page number. Bitmap is disposable, so these images hold GDI
        /// resources until they are disposed.
        /// </summary>
        private readonly Dictionary<int, Bitmap> pageImages = new Dictionary<int, Bitmap>();
        private bool arrangingPages;
        private int visibleEditingPage;
        private float pageScale;
        private int pageLeft;
        private int pageStride;
        private int paperWidth;
        private int paperHeight;
        private int screenDpi;
        private readonly ToolStripStatusLabel pageStatus = new ToolStripStatusLabel();
        private ToolStripMenuItem trackChangesItem;
        private ToolStripMenuItem announceCommentsItem;
        private ToolStripMenuItem announceRevisionsItem;
        private ToolStripMenuItem formattingSignalsItem;
        private ToolStripMenuItem formattingSoundsItem;
        private ToolStripMenuItem announceFontItem;
        private ToolStripMenuItem announceHeadingsItem;
        private ToolStripMenuItem announceLineSpacingItem;
        private ToolStripMenuItem announcePageFurnitureItem;
        private ToolStripMenuItem replyCommentContext;
        private ToolStripMenuItem acceptRevisionContext;
        private ToolStripMenuItem rejectRevisionContext;
        private ToolStripSeparator annotationContextSeparator;
        private readonly FormattingCuePlayer formattingCues = new FormattingCuePlayer();
        private int lastEditStart;
        private int lastEditRemoved;
        private int lastEditAdded;
        private int lastRevisionAnnouncement;
        private int lastCueTextVersion;
        private int lastCuePosition;
        private bool applyingRevision;
        private bool revisionTypingPrepared;
        private string lastFontDescription;
        private bool nvdaAddonDownloading;
        private int caretHeadingLevel;
        /// <summary>
        /// Nullable, because FontStyle.Regular is the zero value. Null therefore means no style has
        /// been recorded yet, which is distinct from a recorded regular style.
        /// </summary>
        private FontStyle? lastFormatStyle;
        internal string CaretBraille;
        private bool caretHasWords;
        private CaretUnit pendingCaretUnit;
        private int caretCommentId = -1;
        private int caretRevisionId;
        private int nvdaCaretSequence;
        private int nvdaCaretCounter;
        /// <summary>
        /// The caret sequence, counter, limit, unit and tone flag are stored together as one
        /// pending caret report.
        /// </summary>
        private int nvdaCaretUntil;
        private CaretUnit nvdaCaretUnit;
        private bool nvdaCaretTones;
        private int formatSpeechSequence;
        private string pendingFormatSpeech;
        private string pendingPageMarker;
        private string pendingPageBraille;
        private string pendingTableMarker;
        private string pendingTableBraille;
        private string lastLineSpacingKey;
        private string lastTableCellKey;
        private bool tableMoveAnnounced;
        private ToolStripMenuItem[] pageNumberPositionItems;
        private ToolStripMenuItem[] lineSpacingItems;
        private ToolStripMenuItem spaceBeforeItem;
        private ToolStripMenuItem spaceAfterItem;
        private ToolStripMenuItem wordMenu;
        private ToolStripMenuItem keepWordStylesItem;
        private string transcriptName;
        private string transcriptAudioPath;
        private ToolStripMenuItem transcriptMenu;
        private ToolStripMenuItem transcriptTimestampsItem;
        private ToolStripMenuItem transcriptKeyItem;
        private readonly MicrophoneRecorder voiceRecorder = new MicrophoneRecorder("WriterVoiceInput");
        private ToolStripMenuItem voiceMenu;
        private ToolStripMenuItem voiceRecordItem;
        /// <summary>
        /// Marked volatile so that a write made on one thread is seen by reads on another thread
        /// without stale cached values; these two flags are the only volatile fields here.
        /// </summary>
        private volatile bool voiceRecognizing;
        private volatile bool voiceClosed;

        /// <summary>
        /// Opens a window for the given path, or for no file when initialPath is null, by
        /// forwarding to the two-argument constructor with null as the second argument.
        /// </summary>
        public WriterForm(string initialPath) : this(initialPath, null) { }
    }
}
