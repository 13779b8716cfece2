/*
 * Maps a type to its package name: its namespace, or the global package value when the namespace
 * is null or empty.
 */
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Configuration
{
	
	public class PackageNameProvider
	{
		private readonly GlobalPackage _globalPackage;

		public PackageNameProvider(GlobalPackage globalPackage)
		{
			_globalPackage = globalPackage;
		}

		public virtual string PackageFor(TypeReference type)
		{
			var ns = type.SafeNamespace();
			return string.IsNullOrEmpty(ns) ? _globalPackage.Value : ns;
		}
	}
}
