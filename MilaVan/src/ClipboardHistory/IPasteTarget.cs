namespace MilaVan.ClipboardHistory;

/// <summary>
/// The two steps that follow a pick from the clipboard history: the window the list was opened
/// over has to be in front again, and Ctrl+V has to go where the caret is.
/// </summary>
internal interface IPasteTarget
{
    /// <summary>Still here and still the one that was in front, so the paste does not go to whatever came up since.</summary>
    bool Reachable(nint window);

    /// <summary>
    /// The window is brought back before SendPaste, so the keys reach it.
    /// </summary>
    void Activate(nint window);

    /// <summary>
    /// The window in front at this moment, as a handle to pass to Reachable and Activate.
    /// </summary>
    nint Foreground();

    /// <summary>Whether Ctrl or Alt or Win is physically down right now.</summary>
    bool ModifiersDown();

    /// <summary>Ctrl+V.</summary>
    void SendPaste();
}
