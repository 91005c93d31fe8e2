/*
 * Holds the main window's shared state for its other partial parts: two constants, plus fields for
 * the shown and edited entries and groups, the clipboard, saves in progress, locking, closing, the
 * key and the preview image.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BriviMex.Shared;
using BriviMex.Shell;

namespace BriviMex.App;

    public partial class MainWindow : Window
{
    /// <summary>
    /// Fixed ten-character placeholder, so its length never depends on any real value.
    /// </summary>
    const string Mask = "••••••••••";
    const string StatusIdle = "Solo lectura · se bloquea a los 10 minutos sin uso";

    byte[] m_pbClipHash;

    // Detail view state
    VaultEntry       m_entry;

    // Entry CRUD state
    VaultEntry       m_editingEntry;
    VaultGroup       m_editingGroup;
    /// <summary>
    /// Starts at None until a group panel mode is chosen.
    /// </summary>
    GroupPanelMode   m_groupPanelMode = GroupPanelMode.None;

    bool             m_bPwLoadedOk;
    bool             m_bPwDirty;
    bool             m_bRevealed;
    ISecretClipboard m_clip;
    /// <summary>
    /// An int rather than a bool, so it can count more than one pending save; zero by default.
    /// </summary>
    int              m_nSavesInFlight;
    int              m_nLockGen;
    bool             m_bLockHooked;
    bool             m_bClosed;
    bool             m_bForceClose;
    bool             m_bRefreshingUi;
    /// <summary>
    /// Starts at None, meaning no leave action is pending.
    /// </summary>
    PendingLeaveAction m_pendingLeave = PendingLeaveAction.None;
    bool             m_bAutoLockRunning;
    byte[]           m_pbMemoryEmergency;
    string           m_strMemoryEmergencyDbPath;
    string           m_strCriticalWarning;
    TotpKey          m_activeTotpKey;
    Bitmap           m_previewBitmap;
    string           m_strLoadedCustomTemplatesPath;
    bool             m_bAboutShowingThirdParty;
}
