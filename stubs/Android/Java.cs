// Stand-in for the Java runtime as Xamarin.Android binds it: Java.Lang.Object (the base of every bound
// Android object), Java.Lang.Class, the Throwable exceptions that Android throws, and Java.Util.UUID.
using System;
using System.Threading;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        static long nextHandle;
        readonly IntPtr handle = new IntPtr(Interlocked.Increment(ref nextHandle));

        public IntPtr Handle => handle;

        public Class Class => new Class(GetType());

        /// <summary>
        /// There is no JNI here, so no Java reference ever resolves to a managed wrapper.
        /// </summary>
        public static T GetObject<T>(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) where T : class
        {
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class Class : Object
    {
        internal Class(Type type)
        {
            Name = type.FullName;
        }

        public string Name { get; }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : Throwable
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Throwable
    {
        public IOException(string message) : base(message)
        {
        }
    }
}

namespace Java.Util
{
    /// <summary>
    /// A 128-bit UUID with Java's semantics: parsing ignores case, ToString gives the lower-case
    /// 8-4-4-4-12 form, and two UUIDs with the same value are equal.
    /// </summary>
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            if (name == null || !Guid.TryParseExact(name, "D", out Guid g))
            {
                throw new Java.Lang.IllegalArgumentException("Invalid UUID string: " + name);
            }
            return new UUID(g);
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value.ToString("D");
        }
    }
}
