/*
 * Wraps an object behind a remoting transparent proxy typed as interface T and forwards every
 * intercepted call to it by reflection. When enabled, string results go through
 * Environment.ExpandEnvironmentVariables, so a stored %tmp%\Logs reaches the caller already
 * expanded.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Lleap.Common.Configs
{
	public class ConfigExtenderProxy<T> : RealProxy where T : class
	{
		private readonly object target;
		private readonly bool expandEnvVars = true;

		private ConfigExtenderProxy(object aTarget, bool aExpandEnvVars) : base(typeof(T))
		{
			this.target = aTarget;
			this.expandEnvVars = aExpandEnvVars;
		}

		public static T Create(object aTarget, bool expandEnvVars)
		{
			var retVal = new ConfigExtenderProxy<T>(aTarget, expandEnvVars);
			return (T)retVal.GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			var methodCall = msg as IMethodCallMessage;

			try
			{
				var retVal = methodCall.MethodBase.Invoke(target, methodCall.InArgs);
				if (expandEnvVars && retVal is string)
				{
					// Only string results are expanded; setter calls and non-string values pass
					// through unchanged.
					retVal = Environment.ExpandEnvironmentVariables(retVal as string);
				}

				return new ReturnMessage(retVal, null, 0, methodCall.LogicalCallContext, methodCall);
			}
			catch (Exception e)
			{
				System.Console.WriteLine("Exception: " + e);
				if (e is TargetInvocationException && e.InnerException != null)
				{
					// Unwraps the reflection wrapper so the caller sees the exception the target
					// itself threw.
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
