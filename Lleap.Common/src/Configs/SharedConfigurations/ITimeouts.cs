/*
 * Declares the web request timeout, in milliseconds, defaulting to 3000.
 */
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs.SharedConfigurations
{
	public interface ITimeouts
  {
    [Option(Alias = "Timeouts.WebRequestTimeoutMs", DefaultValue = 3000)]
    int WebRequestTimeoutMs { get; set; }
  }
}
