using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;

namespace PowerShellUniversal.Services
{
    /// <summary>
    /// A Castle DynamicProxy interceptor that forwards each proxied call to a service resolved from
    /// the container at call time.
    /// </summary>
    public class ServiceProviderInterceptor : IInterceptor
    {
        private IServiceProvider _serviceProvider;
        private Type _type;

        public ServiceProviderInterceptor(IServiceProvider serviceProvider, Type type)
        {
            _serviceProvider = serviceProvider;
            _type = type;
        }

        public void Intercept(IInvocation invocation)
        {
            // Resolved anew on every call, so each invocation uses whatever instance the provider
            // returns at that moment.
            var service = _serviceProvider.GetService(_type);

            if (service is null)
                throw new InvalidOperationException($"Service of type {invocation.TargetType} not found.");

            try
            {
                // Invokes the intercepted method by reflection on the resolved instance, so that
                // instance must support the method.
                invocation.ReturnValue = invocation.Method.Invoke(service, invocation.Arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the original exception with its stack trace, so callers never see the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
