// Stand-in for the Foundation namespace of the .NET for macOS bindings, which are not served here.
// Only the types and members that src/ calls; they are reached only after a macOS framework call,
// which can't load off macOS, so their bodies are plain.
using System;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        public NSObject() { }

        public NSObject(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public virtual NSObject ValueForKey(NSString key)
        {
            return null;
        }

        public void InvokeOnMainThread(Action action)
        {
            action();
        }

        public void Dispose() { }
    }

    public class NSString : NSObject
    {
        public NSString(string str) { }

        public NSString(IntPtr handle) : base(handle) { }

        public static IntPtr CreateNative(string str)
        {
            return IntPtr.Zero;
        }
    }

    public class NSNumber : NSObject
    {
        public uint UInt32Value { get; }
        public int Int32Value { get; }
        public double DoubleValue { get; }
    }

    public class NSArray : NSObject
    {
        public NSArray(IntPtr handle) : base(handle) { }

        public nuint Count { get; }

        public T GetItem<T>(nuint index) where T : NSObject
        {
            return null;
        }
    }

    public class NSDictionary : NSObject
    {
        public NSObject this[string key] => null;

        public bool TryGetValue(NSObject key, out NSObject value)
        {
            value = null;
            return false;
        }
    }
}
