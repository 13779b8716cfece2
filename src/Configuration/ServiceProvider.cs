/*
 * Minimal dependency container. Requests are first matched against a list of instances in
 * insertion order, and the first instance assignable to the requested type is returned. Missing
 * services are built by reflection from their widest public constructor, with each parameter
 * resolved recursively and the new instance cached. The provider registers itself first, so a
 * request for IServiceProvider or ServiceProvider returns this container.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Configuration
{
	public class ServiceProvider : IServiceProvider
	{
		private readonly List<object> _services = new List<object>();
		
		public ServiceProvider(params object[] initialBindings)
		{
			_services.Add(this);
			_services.AddRange(initialBindings);
		}

		public void AddService(object service)
		{
			_services.Add(service);
		}
		
		public object GetService(Type serviceType)
		{
			// Matching is by assignability, so asking for an interface or base class returns the
			// earliest registered implementation, not necessarily the most specific one.
			var service = ExistingServiceOf(serviceType);
			if(service != null)
			{
				return service;
			}
			var activatedService = Activate(serviceType);
			_services.Add(activatedService);
			return activatedService;
		}

		private object Activate(Type serviceType)
		{
			return Activator.CreateInstance(serviceType, GetDependenciesOf(serviceType));
		}

		private object[] GetDependenciesOf(Type serviceType)
		{
			// Picks the public constructor with the most parameters; constructors with equal
			// counts keep the order GetConstructors returned them in.
			var constructorInfo = (from c in serviceType.GetConstructors() orderby c.GetParameters().Length descending select c).FirstOrDefault();
			if(constructorInfo == null) throw new InvalidOperationException(serviceType + " has no constructors!");
			try
			{
				return (from p in constructorInfo.GetParameters() select GetService(p.ParameterType)).ToArray();
			}
			catch (InvalidOperationException e)
			{
				// Each level of recursion wraps the failure, so the exception chain names every
				// type on the resolution path.
				throw new InvalidOperationException("Failed to resolve dependencies of " + serviceType, e);
			}
		}

		private object ExistingServiceOf(Type serviceType)
		{
			return (from p in _services where serviceType.IsInstanceOfType(p) select p).FirstOrDefault();
		}
	}

	public static class ServiceProviderExtensions
	{
		public static T GetService<T>(this IServiceProvider serviceProvider)
		{
			return (T) serviceProvider.GetService(typeof(T));
		}
	}
}
