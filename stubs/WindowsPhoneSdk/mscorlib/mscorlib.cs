// Stand-in for the Windows Phone 8 SDK's reference mscorlib.dll. It declares a chosen subset of
// its types, with empty bodies, so that WP8Verify can index their names; a type left out here is
// reported as missing. The non-generic collections (ArrayList, Hashtable and their kin) are left
// out, as the SDK leaves them out.

namespace System
{
	public class Object
	{
	}

	public abstract class ValueType
	{
	}

	public abstract class Enum : ValueType
	{
	}

	public struct Void
	{
	}

	public struct Boolean
	{
	}

	public struct Char
	{
	}

	public struct SByte
	{
	}

	public struct Byte
	{
	}

	public struct Int16
	{
	}

	public struct UInt16
	{
	}

	public struct Int32
	{
	}

	public struct UInt32
	{
	}

	public struct Int64
	{
	}

	public struct UInt64
	{
	}

	public struct Single
	{
	}

	public struct Double
	{
	}

	public struct Decimal
	{
	}

	public struct IntPtr
	{
	}

	public struct UIntPtr
	{
	}

	public struct Nullable<T> where T : struct
	{
	}

	public struct RuntimeTypeHandle
	{
	}

	public struct RuntimeFieldHandle
	{
	}

	public struct RuntimeMethodHandle
	{
	}

	public sealed class String
	{
	}

	public abstract class Array
	{
	}

	public abstract class Type
	{
	}

	public abstract class Delegate
	{
	}

	public abstract class MulticastDelegate : Delegate
	{
	}

	public interface IDisposable
	{
	}

	public static class Console
	{
	}

	public static class Environment
	{
	}

	public class Exception
	{
	}

	public class NotImplementedException : Exception
	{
	}

	public abstract class Attribute
	{
	}

	public enum AttributeTargets
	{
	}

	public sealed class AttributeUsageAttribute : Attribute
	{
		public AttributeUsageAttribute(AttributeTargets validOn)
		{
		}
	}

	public sealed class ParamArrayAttribute : Attribute
	{
	}
}

namespace System.Collections
{
	public interface IEnumerable
	{
	}

	public interface IEnumerator
	{
	}
}

namespace System.Collections.Generic
{
	public interface IEnumerable<T> : IEnumerable
	{
	}

	public interface IEnumerator<T> : IEnumerator, IDisposable
	{
	}

	public interface ICollection<T> : IEnumerable<T>
	{
	}

	public interface IList<T> : ICollection<T>
	{
	}

	public interface IDictionary<TKey, TValue> : ICollection<KeyValuePair<TKey, TValue>>
	{
	}

	public struct KeyValuePair<TKey, TValue>
	{
	}

	public class List<T> : IList<T>
	{
	}

	public class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
	}
}

namespace System.IO
{
	public static class Path
	{
	}

	public static class Directory
	{
	}
}

namespace System.Runtime.CompilerServices
{
	public sealed class CompilerGeneratedAttribute : Attribute
	{
	}
}
