using System;
using System.Linq;
using System.Reflection;

namespace RallebexShared
{
	/// <summary>
	/// Reflection helpers for reaching the non-public members that the hooks patch and read.
	/// </summary>
	internal static class NetHook
	{
		private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

		/// <summary>
		/// The loaded assembly with that simple name, or null when it is not loaded.
		/// </summary>
		public static Assembly GetAssembly(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
		}

		/// <summary>
		/// Finds "Namespace.Type:Method" in the assembly, matching the parameter types when they are
		/// given. Null when the assembly, type or method is missing.
		/// </summary>
		public static MethodInfo Method(Assembly assembly, string typeColonMethod, Type[] parameters = null)
		{
			var parts = typeColonMethod.Split(':');
			var type = assembly?.GetType(parts[0], throwOnError: false);
			if (type == null)
				return null;

			return parameters == null
				? Method(type, parts[1])
				: type.GetMethod(parts[1], AllMembers, null, parameters, null);
		}

		public static MethodInfo Method(Type type, string name)
		{
			return type.GetMethod(name, AllMembers);
		}

		public static object FieldValue(string name, object instance)
		{
			return Field(name, instance).GetValue(instance);
		}

		public static void FieldValueSet(string name, object instance, object value)
		{
			Field(name, instance).SetValue(instance, value);
		}

		/// <summary>
		/// Searches the instance's type and then its base types, since private fields of a base
		/// type are not returned for the derived one.
		/// </summary>
		private static FieldInfo Field(string name, object instance)
		{
			for (var type = instance.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, AllMembers | BindingFlags.DeclaredOnly);
				if (field != null)
					return field;
			}

			throw new MissingFieldException(instance.GetType().FullName, name);
		}
	}
}
