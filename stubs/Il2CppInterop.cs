// Stand-in for Il2CppInterop: an array handed to the engine, here a plain managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppStructArray<T> where T : struct
{
    public readonly T[] Items;
    public Il2CppStructArray(T[] items) { Items = items; }
}
