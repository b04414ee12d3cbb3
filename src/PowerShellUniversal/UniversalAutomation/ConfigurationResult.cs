/*
 * Reports the outcome of a configuration operation; the generic form also carries the resulting
 * items and can be converted to the plain form.
 */
using System.Collections.Generic;

namespace UniversalAutomation
{
	public class ConfigurationResult
	{
		public string Type { get; set; }
		public bool Success { get; set; }
		public string Error { get; set; }
		/// <summary>
		/// True when a newer sync replaced this one before it finished.
		/// </summary>
		public bool Superseded { get; set; }

		/// <summary>
		/// Builds a new instance on every read, so callers may change the returned object freely.
		/// </summary>
		public static ConfigurationResult Successful {
			get {
				return new ConfigurationResult { Success = true };
			}
		}
	}
	
	public class ConfigurationResult<T>
	{
		/// <summary>
		/// Copies only Success, Error and Superseded; Items are dropped and Type stays null.
		/// </summary>
		public static implicit operator ConfigurationResult(ConfigurationResult<T> result)
		{
			return new ConfigurationResult() { Success = result.Success, Error = result.Error, Superseded = result.Superseded };
		}

		public ConfigurationResult()
		{
			
		}

		public ConfigurationResult(IEnumerable<T> items)
		{
			this.Items = items;
		}

		public ConfigurationResult(string error)
		{
			this.Error = error;
			Success = false;
		}

		public bool Success { get; set; } = true;
		public IEnumerable<T> Items { get; set; } = new T[] { };
		public string Error { get; set; }
		public bool Superseded { get; set; }
	}
}
