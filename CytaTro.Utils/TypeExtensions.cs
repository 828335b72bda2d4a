/*
 * Provides reflection helpers. Three of them read a named public field with a null target and
 * return its string form, falling back to an empty string on any exception. One lists public
 * classes in an assembly that directly name an interface. One creates an instance of a
 * non-abstract type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CytaTro.Utils
{
	public static class TypeExtensions
	{
		public static string RoyalObjectTypeName(this Type type)
		{
			var result = string.Empty;

			try
			{
				// A missing field makes GetRuntimeField return null, and a null value makes
				// ToString fail. Both throw here and leave the empty result.
				result = type.GetRuntimeField("ObjectTypeName").GetValue(null).ToString();
			}
			catch (Exception)
			{
			}

			return result;
		}

		public static string RoyalObjectTypeShortName(this Type type)
		{
			var result = string.Empty;

			try
			{
				result = type.GetRuntimeField("ObjectTypeShortName").GetValue(null).ToString();
			}
			catch (Exception)
			{
			}

			return result;
		}

		public static string RoyalObjectTypeFullName(this Type type)
		{
			var result = string.Empty;

			try
			{
				result = type.GetRuntimeField("ObjectTypeFullName").GetValue(null).ToString();
			}
			catch (Exception)
			{
			}

			return result;
		}

		/// <summary>
		/// Returns public classes, abstract ones included, whose ImplementedInterfaces contain exactly
		/// typeof(T). Open generic interfaces do not match their closed forms.
		/// </summary>
		public static List<Type> GetTypesThatImplement<T>(this Assembly assembly)
		{
			var result = new List<Type>();

			var types = assembly.ExportedTypes;
			foreach (Type type in types)
			{
				var typeInfo = type.GetTypeInfo();
				if (!typeInfo.IsClass || typeInfo.IsNotPublic)
					continue;

				var implementedInterfaces = typeInfo.ImplementedInterfaces;
				if (implementedInterfaces.Contains(typeof(T)))
				{
					result.Add(type);
				}
			}

			return result;
		}


		public static T InstantiateType<T>(this Type type, params object[] args)
		{
			if (type.GetTypeInfo().IsAbstract)
			{
				throw new Exception("Type is abstract.");
			}

			// Activator picks the constructor that matches args. The cast throws
			// InvalidCastException when the instance is not a T.
			var result = Activator.CreateInstance(type, args);
			return (T)result;
		}
	}
}
