/// <summary>
/// An editor tab's document: saving, file name, tab text, and dirty state with change events.
/// </summary>
internal interface IEditableDocument
{
    event DirtyChangedHandler DirtyChanged;
    event FilenameChangedHandler FilenameChanged;

    void Save();
    void SaveAs(string Filename);

    string Filename { get; }
    string TabText { get; }
    bool IsDirty { get; }
}
