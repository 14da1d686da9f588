/*
 * Tracks one product name edit. Open records the id, committed name and version, EditName changes
 * only the draft, and the session is dirty while the draft differs from the committed name.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public sealed class ProductEditorSession
{
    public bool IsOpen { get; private set; }
    public Guid? ProductId { get; private set; }
    public string CommittedName { get; private set; } = "";
    public string DraftName { get; private set; } = "";
    public long Version { get; private set; }

    public bool IsDirty => DraftName != CommittedName;
    public void Open(Guid id, string name, long version) { IsOpen = true; ProductId = id; CommittedName = DraftName = name; Version = version; }
    public void EditName(string name) => DraftName = name;
    public void Replace(Guid id, string name, long version) => Open(id, name, version);
    public void Commit(string name, long version) { CommittedName = DraftName = name; Version = version; IsOpen = false; }
    /// <summary>
    /// Cancel reverts the draft and clears the id, but unlike Commit it leaves the version
    /// unchanged.
    /// </summary>
    public void Cancel() { DraftName = CommittedName; IsOpen = false; ProductId = null; }
}
