// Stand-in for the interop layer's wrapper of the game runtime's generic list (Il2CppSystem.Collections.Generic.List).
namespace Il2CppSystem.Collections.Generic;

public class List<T>
{
    /// <summary>
    /// Items live in a managed list, not in a game-runtime object.
    /// </summary>
    private readonly System.Collections.Generic.List<T> _items = new();
    public int Count => _items.Count;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
}
