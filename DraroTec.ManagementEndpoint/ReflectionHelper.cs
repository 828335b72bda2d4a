using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace DraroTec.ManagementEndpoint
{
	/// <summary>
	/// Helper class to support reflection
	/// </summary>
	public static class ReflectionHelper
	{
		#region Strongly-Typed Search Methods

		#region GetTypesThatImplement

		/// <summary>
		/// Search the entire AppDomain to get a list of classes that implement T.
		///	Note that this method will not attempt to call the class' constructor 
		///	or create an instance of the class in any way - it will just validate 
		/// that the type definition implements T.
		/// </summary>
		/// <typeparam name="T">The interface type of the class that you're referencing.</typeparam>
		/// <returns>returns a list of types</returns>
		public static List<Type> GetTypesThatImplement<T>()
		{
			// Scans every assembly already loaded in the AppDomain; assemblies loaded later are
			// not seen until called again.
			var types = new List<Type>();
			foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				types.AddRange(GetTypesThatImplement<T>(assembly));

			}// foreach each assembly...

			return types;
		}//static:GetTypesThatImplement<T>

		
		/// <summary>
		/// Gets the types that implement.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		public static List<Type> GetTypesThatImplement<T>(Assembly assembly)
		{
			var types = new List<Type>();

			// Any failure, such as a ReflectionTypeLoadException from GetTypes, drops every match
			// in this assembly, including types found before the failure.
			try
			{
				foreach(var type in assembly.GetTypes())
				{
					// IsNotPublic excludes top-level internal types, while nested types of any
					// visibility still pass this check.
					if(type.IsClass && !type.IsNotPublic)
					{
						var interfaces = type.GetInterfaces();
						// Only direct interface identity is matched, so a generic interface must
						// be asked for with its closed type arguments.
						if(interfaces.Contains(typeof(T)))
						{
							types.Add(type);
							continue;
						}

					}// if this is a concrete class...

				}// foreach each type in the assembly...

			}
			catch(Exception) { /* no biggie... */ }
			
			return types;
		}//static:GetTypesThatImplement<T>

		#endregion

		#region GetTypesThatAreSubclassesOf<T>()


		/// <summary>
		/// Search the entire AppDomain to get a list of classes that subclass a base class.
		///	Note that this method will not attempt to call the class' constructor 
		///	or create an instance of the class in any way - it will just validate that 
		///	the type definition inherits from T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns>returns a list of types.</returns>
		public static List<Type> GetTypesThatAreSubclassesOf<T>()
		{
			var types = new List<Type>();
			foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				types.AddRange(GetTypesThatAreSubclassesOf<T>(assembly));

			}// foreach each assembly...

			return types;
		}//static:GetTypesThatAreSubclassesOf<T>

		
		/// <summary>
		/// Gets the types that are subclasses of the specified type within the specified assembly.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		public static List<Type> GetTypesThatAreSubclassesOf<T>(Assembly assembly)
		{
			var types = new List<Type>();

			// As with the interface search, one unloadable type empties the whole result for this
			// assembly.
			try
			{
				// Abstract subclasses are returned too; InstantiateType filters them out later.
				foreach(var type in assembly.GetTypes())
				{
					// IsSubclassOf is false for T itself and for interfaces, so T must be a class
					// to get any results.
					if(type.IsClass && !type.IsNotPublic && type.IsSubclassOf(typeof(T)))
					{
						types.Add(type);
						continue;
					}

				}// foreach each type in the assembly...

			}
			catch(Exception) { /* no biggie... */ }

			return types;

		}//:GetTypesThatAreSubclassesOf<T>

		#endregion 

		#region InstantiateAllClassesThatImplement

		/// <summary>
		/// Search the AppDomain to find all classes that implement T. From this list that is
		///	then instantiated into a new object and added to the return list.
		///	Note that the instantiated object must implement T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns>A list of the new instantiated objects</returns>
		public static List<T> InstantiateAllClassesThatImplement<T>()
		{
			var objs = new List<T>();
			foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				objs.AddRange(InstantiateAllClassesThatImplement<T>(assembly));
			}
			return objs;
		}//:InstantiateAllClassesThatImplement<T>

		/// <summary>
		/// Search the specified assembly to locate all classes that implement T. From this list that is
		///	then instantiated into a new object and added to the return list.
		///	Note that the instantiated object must implement T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="assembly"></param>
		/// <returns>A list of the new instantiated objects</returns>
		public static List<T> InstantiateAllClassesThatImplement<T>(Assembly assembly)
		{
			var objs = new List<T>();

			// Types that cannot be created are skipped, so the result can be shorter than the type
			// list.
			var types = GetTypesThatImplement<T>(assembly);
			foreach(var type in types)
			{
				var obj = InstantiateType<T>(type);
				// A null here means the type was abstract, lacked a public parameterless
				// constructor, or its constructor threw.
				if(obj != null)
				{
					objs.Add(obj);
				}

			}//:for each type

			return objs;

		}//:InstantiateAllClassesThatImplement<T>
		#endregion

		#region InstantiateAllClassesThatAreSubclassesOf

		/// <summary>
		/// Search the entire AppDomain to find all classes that subclass T. From this list that is
		///	then instantiated into a new object and added to the return list.
		///	Note that the instantiated object must subclass T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns>A list of the new instantiated objects.</returns>
		public static List<T> InstantiateAllClassesThatAreSubclassesOf<T>()
		{
			var objs = new List<T>();
			foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				objs.AddRange(InstantiateAllClassesThatAreSubclassesOf<T>(assembly));
			}
			return objs;
		}//static:InstantiateAllClassesThatAreSubclassesOf<T>

		/// <summary>
		/// Search the specified assembly to locate all classes that implement T. From this list that is
		///	then instantiated into a new object and added to the return list.
		///	Note that the instantiated object must subclass T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="assembly"></param>
		/// <returns>A list of types.</returns>
		public static List<T> InstantiateAllClassesThatAreSubclassesOf<T>(Assembly assembly)
		{
			var objs = new List<T>();
			
			// Despite the summary, this selects subclasses of T, not implementers.
			var types = GetTypesThatAreSubclassesOf<T>(assembly);
			
			foreach(var type in types)
			{
				var obj = InstantiateType<T>(type);
				if(obj != null)
				{
					objs.Add(obj);
				}

			}//:for each

			return objs;

		}//static:InstantiateAllClassesThatAreSubclassesOf<T>

		#endregion

		#region InstantiateType

		/// <summary>
		/// Instantiate a new type. Requires the class to have a parameterless constructor.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="type">Type of object</param>
		/// <returns>a new instance of the specified object.</returns>
		public static T InstantiateType<T>(Type type)
		{
			try
			{
				// Abstract types would throw in CreateInstance; returning default avoids relying
				// on the exception.
				if (type.IsAbstract)
				{
					return default(T);
				}
				var obj = Activator.CreateInstance(type);
				// A cast failure is caught below and also yields default, so callers see null
				// rather than an exception.
				return (T)obj;
			}
			catch(Exception) {;}	
			// For reference-type T this is null; callers must check before use.
			return default(T);
		}//:InstantiateType


		#endregion

		#endregion //:Strongly-Typed Search Methods

		/// <summary>
		/// Finds a type by its name (usually via dynamic code).
		/// </summary>
		/// <param name="types">The types to search through</param>
		/// <param name="name">Name of type</param>
		/// <returns>The type with the specified name</returns>
		public static Type FindTypeByName(List<Type> types, string name)
		{
			return FindTypeByName(types, name, false);
		}//:FindTypeByName


		/// <summary>
		/// Finds a type by its name (usually via dynamic code).
		/// </summary>
		/// <param name="types">The types to search through</param>
		/// <param name="name">Name of type</param>
		/// <param name="caseInsensitive">If set to <c>true</c> [case insensitive].</param>
		/// <returns>The type with the specific name</returns>
		public static Type FindTypeByName(List<Type> types, string name, bool caseInsensitive)
		{
			// Returns the first match in list order, or null when none matches; comparison uses
			// the short Name, so same-named types in different namespaces are ambiguous.
			return types.Find(obj=>{
				// ToLower uses the current culture, which can make case-insensitive matches differ
				// between locales.
				var objName = caseInsensitive? obj.Name.ToLower() : obj.Name;
				var findName = caseInsensitive? name.ToLower() : name;

				return objName==findName;
			});
		}//:FindTypeByName

	}//:class	
}
