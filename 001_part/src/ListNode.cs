/// <summary>
/// Node with previous and next links, a mark flag and a priority.
/// </summary>
internal sealed class ListNode
{
    internal bool IsMarked;
    internal ushort Priority;

    internal ListNode Next;

    internal ListNode Previous;

    /// <summary>
    /// Fields start false, zero and null.
    /// </summary>
    public ListNode()
    {
    }
}
