using System;
using System.Linq.Expressions;

namespace MeldeRix.Util
{
    /// <summary>
    /// Defines the proxy of a object instance, that lives in another application domain.
    /// </summary>
    [Serializable]
    public class AppDomainProxy<T> where T : MarshalByRefObject
    {
        private readonly AppDomain targetDomain;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppDomainProxy{T}"/> class.
        /// </summary>
        /// <param name="targetDomain">The target domain.</param>
        public AppDomainProxy(AppDomain targetDomain)
        {
            // A null domain is accepted here and fails only when GetProxyObject runs.
            this.targetDomain = targetDomain;
        }

        /// <summary>
        /// Gets the wrapped proxy object, that lives in another app domain.
        /// </summary>
        /// <returns>
        /// The proxy object.
        /// </returns>
        protected virtual T GetProxyObject()
        {
            // Creates a new instance in the target domain on every call. Callers that need one
            // shared remote object must keep the returned proxy.
            return AppDomainRemoteFactory.CreateProxyObject<T>(targetDomain);
        }
    }

    /// <summary>
    /// Defines a factory to create objects in a given target <see cref="AppDomain"> application domain</see>.
    /// </summary>
    public static class AppDomainRemoteFactory
    {
        /// <summary>
        /// Creates a object of type <typeparam name="T"/>. The object lives in the given <paramref name="targetDomain"/> application domain.
        /// </summary>
        /// <typeparam name="T">The type of the created object</typeparam>
        /// <param name="targetDomain">The target domain.</param>
        public static void CreateObject<T>(AppDomain targetDomain)
        {
            // retrieves the assembly name of T
            string assemblyName = typeof(T).Assembly.FullName;

            // retrieves the type name of T
            string typeName = typeof(T).FullName;

            // create an instance of type T in the targetDomain
            targetDomain.CreateInstance(assemblyName, typeName);
        }

        /// <summary>
        /// Creates a proxy to an object of type <typeparamref name="T"/> that lives the <paramref name="targetDomain"/> application domain.
        /// </summary>
        /// <typeparam name="T">The type of the wrapped object.</typeparam>
        /// <param name="targetDomain">The target domain.</param>
        /// <returns>A proxy instance of the created object, that lives in the target domain.</returns>
        public static T CreateProxyObject<T>(AppDomain targetDomain) where T : MarshalByRefObject
        {
            // retrieves the assembly name of T
            string assemblyName = typeof(T).Assembly.FullName;

            // retrieves the type name of T
            string typeName = typeof(T).FullName;

            // create an instance of type T in the targetDomain and return the created proxy
            T proxy = (T)targetDomain.CreateInstanceAndUnwrap(assemblyName, typeName);

            // T must be loadable by its assembly name inside the target domain. Because T derives
            // from MarshalByRefObject, the cast yields a proxy whose calls run in that domain.
            return proxy;
        }
    }
}
