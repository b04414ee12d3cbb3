/*
 * Describes one configuration resource: its file name, the full name of its .NET type, its command
 * name and description, all fixed when constructed.
 */
namespace UniversalAutomation
{
	public class ConfigurationResource
	{
		public ConfigurationResource(string fileName, System.Type type, string commandName, string description)
		{
			this.FileName = fileName;
			this.Type = type.FullName;
			this.CommandName = commandName;
			this.Description = description;
		}

		public string FileName { get; }
		public string Type { get; }
		public string CommandName { get;  }
		public string Description { get;  }
	}
}
