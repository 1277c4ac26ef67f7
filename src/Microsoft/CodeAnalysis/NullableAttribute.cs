/*
 * Declares internal attribute types in the namespaces where nullable-annotation metadata is looked
 * up, so nullable-annotated code can build on frameworks that lack them.
 */
using System;

namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : Attribute
    {
	}
}
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class |
					AttributeTargets.Event |
					AttributeTargets.Field |
					AttributeTargets.GenericParameter |
					AttributeTargets.Parameter |
					AttributeTargets.Property |
					AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableAttribute : Attribute
	{
		/// <summary>
		/// Holds one flag per nullable position in the annotated type. The single-byte constructor
		/// stores a one-element array.
		/// </summary>
		public readonly byte[] NullableFlags;

		public NullableAttribute(byte flag)
		{
            NullableFlags = new[] { flag };
		}

		public NullableAttribute(byte[] flags)
		{
            NullableFlags = flags;
		}
	}
}

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class |
					AttributeTargets.Delegate |
					AttributeTargets.Interface |
					AttributeTargets.Method |
					AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableContextAttribute : Attribute
	{
		/// <summary>
		/// Sets the default nullability for members within the annotated scope.
		/// </summary>
		public readonly byte Flag;

		public NullableContextAttribute(byte flag)
		{
			Flag = flag;
		}
	}
}
