/*
 * Keeps positive row numbers, without duplicates, in the order they were added. A linked list
 * holds the order, and a dictionary maps each row to its list node, so lookup and removal from any
 * position avoid a scan. Both collections must change together; Count reads the dictionary.
 * TryGetNext peeks at the oldest row without removing it.
 */
namespace DalveTro.Models;

public class OrderedWebPlayerRowQueue : IEnumerable<int>
{
    private readonly LinkedList<int> _rows = [];
    private readonly Dictionary<int, LinkedListNode<int>> _rowMap = [];

    public int Count => _rowMap.Count;

    public IEnumerable<int> Items => _rows;

    public bool Add(int rowNumber)
    {
        // Zero, negatives and rows already queued are refused. For example, Add(5) returns true
        // the first time and false the second.
        if (rowNumber <= 0 || _rowMap.ContainsKey(rowNumber)) return false;

        LinkedListNode<int> node = _rows.AddLast(rowNumber);
        _rowMap[rowNumber] = node;
        return true;
    }

    public bool Remove(int rowNumber)
    {
        if (!_rowMap.TryGetValue(rowNumber, out LinkedListNode<int>? node)) return false;

        // Removing by node unlinks it directly rather than searching the list for the value.
        _rows.Remove(node);
        _rowMap.Remove(rowNumber);
        return true;
    }

    public bool Contains(int rowNumber) => _rowMap.ContainsKey(rowNumber);

    public bool TryGetNext(out int rowNumber)
    {
        if (_rows.First == null)
        {
            // An empty queue reports 0, which Add never accepts as a row, alongside returning
            // false.
            rowNumber = 0;
            return false;
        }

        rowNumber = _rows.First.Value;
        return true;
    }

    public void Clear()
    {
        _rows.Clear();
        _rowMap.Clear();
    }

    public IEnumerator<int> GetEnumerator() => _rows.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
