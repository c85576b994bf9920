/*
 * Configuration section handler that inherits its single-tag attribute parsing from
 * SingleTagSectionHandler unchanged.
 */
using System.Configuration;

namespace Jalsanix
{
	public class ConfigSection : SingleTagSectionHandler
	{
		public ConfigSection(): base()
		{
		}
	}
}
