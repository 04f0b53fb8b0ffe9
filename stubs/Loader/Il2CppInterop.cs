// Stand-in for the interop layer's value-type array wrapper (Il2CppInterop.Runtime.InteropTypes.Arrays).
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppStructArray<T> where T : unmanaged
{
    private readonly T[] _items;
    public Il2CppStructArray(long size) { _items = new T[size]; }
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
}
