/*
 * Serves settings interface T from a ConfigurationBuilder. Each intercepted getter is answered by
 * the builder's GetValue lookup, and each setter is passed to its SetValue, which persists to
 * JSON. The accessor name with its get_ or set_ prefix removed gives the property name. Failures
 * are written to the console and returned to the caller as exceptions, unwrapped from
 * TargetInvocationException.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Lleap.Common.ConfigsStore.Core
{
	public class ConfigProxy<T> : RealProxy where T: class
	{
		private const string GETTER = "get_";
		private const string SETTER = "set_";

		private readonly ConfigurationBuilder<T> build;

		private ConfigProxy(ConfigurationBuilder<T> aBuild) : base(typeof(T))
		{
			this.build = aBuild;
		}

		public static T Create(ConfigurationBuilder<T> aBuild)
		{
			var retVal = new ConfigProxy<T>(aBuild);
			return (T)retVal.GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			var methodCall = msg as IMethodCallMessage;
			var method = methodCall.MethodBase as MethodInfo;

			try
			{
				// GetType on the transparent proxy is answered by the runtime from the proxied type and
				// does not reach here; ConfigStore.Build reflects over typeof(T) itself.
				if (method.Name == "GetType")
					//handle for GetType() method
					return new ReturnMessage(typeof(T), null, 0, methodCall.LogicalCallContext, methodCall);
				else if (method.Name.StartsWith(GETTER))
					return new ReturnMessage(build.GetValue(method.ReturnType, method.Name.Substring(GETTER.Length)), null, 0, methodCall.LogicalCallContext, methodCall);
				else if (method.Name.StartsWith(SETTER))
				{
					// InArgs holds the one setter argument, which the builder stores.
					build.SetValue(method.Name.Substring(SETTER.Length), methodCall.InArgs);
					return new ReturnMessage(null, null, 0, methodCall.LogicalCallContext, methodCall);
				}

				// Any other member call reaches here and surfaces to the caller as
				// NotImplementedException.
				throw new NotImplementedException();
			}
			catch (Exception e)
			{
				System.Console.WriteLine("Exception: " + e);
				if (e is TargetInvocationException && e.InnerException != null)
				{
					return new ReturnMessage(e.InnerException, methodCall);
				}
				else
				{
					return new ReturnMessage(e, methodCall);
				}
			}
		}
	}
}
