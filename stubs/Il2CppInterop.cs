// Stand-in for the Il2CppInterop runtime and the IL2CPP base library (Il2CppInterop.Runtime…, Il2CppSystem…):
// just the members this plug-in uses. Objects are plain managed objects; a boxed struct is copied into native
// memory behind an object header, as IL2CPP lays it out.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SystemMarshal = System.Runtime.InteropServices.Marshal;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase() { }
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        public IntPtr Pointer { get; }
        /// <summary>The object as T, or null when it is another type.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) => _items = (T[])items.Clone();
        public int Length => _items.Length;
        public T this[int index] => _items[index];
        internal T[] ToArray() => (T[])_items.Clone();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class IL2CPP
    {
        internal const int ObjectHeaderSize = 16;
        /// <summary>The address of a boxed value: just past the object's header.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj == IntPtr.Zero ? IntPtr.Zero : obj + ObjectHeaderSize;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type : Object
    {
        public Type(System.Type systemType) => SystemType = systemType;
        public System.Type SystemType { get; }
    }

    public sealed class Action<T> : Object
    {
        private readonly System.Action<T> _action;
        private Action(System.Action<T> action) => _action = action;
        public static implicit operator Action<T>(System.Action<T> action) => new(action);
        public void Invoke(T argument) => _action(argument);
    }
}

namespace Il2CppSystem.Runtime.InteropServices
{
    public static class Marshal
    {
        /// <summary>Boxes a copy of the struct at ptr; the box's memory is freed when it is collected.</summary>
        public static Object PtrToStructure(IntPtr ptr, Type structureType)
        {
            var size = SystemMarshal.SizeOf(structureType.SystemType);
            var bytes = new byte[size];
            SystemMarshal.Copy(ptr, bytes, 0, size);
            var box = new Boxed(IL2CPP.ObjectHeaderSize + size);
            SystemMarshal.Copy(bytes, 0, IL2CPP.il2cpp_object_unbox(box.Pointer), size);
            return box;
        }

        private sealed class Boxed : Object
        {
            public Boxed(int size) : base(SystemMarshal.AllocHGlobal(size)) { }
            ~Boxed() => SystemMarshal.FreeHGlobal(Pointer);
        }
    }
}
