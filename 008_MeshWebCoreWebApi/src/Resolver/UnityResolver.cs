/*
 * Adapts a Unity container to Web API's IDependencyResolver: lookups go to the container,
 * resolution failures become null or an empty list so Web API falls back to its own defaults, and
 * BeginScope wraps a child container so objects created for a scope are disposed with that scope.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http.Dependencies;
using Unity;
using System.Web.Http;
using System.Diagnostics.Contracts;

namespace MeshWebCore.WebApi.Resolver
{
    public class UnityResolver : IDependencyResolver
    {
        protected IUnityContainer container;

        public UnityResolver(IUnityContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            try
            {
                return container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                // Only ResolutionFailedException is swallowed; any other exception from the
                // container propagates to the caller.
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }

        public IDependencyScope BeginScope()
        {
            // The child container sees the parent's registrations, and disposing this scope
            // disposes the child.
            return new UnityResolver(container.CreateChildContainer());
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
