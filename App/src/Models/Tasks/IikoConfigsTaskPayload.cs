using System.Collections.Generic;

using Newtonsoft.Json;

namespace App.Models.Tasks
{
	/// <summary>
	/// Task payload with config directory names, read from the JSON key "directories". It can be
	/// null when that key is absent.
	/// </summary>
	public class IikoConfigsTaskPayload
	{
		[JsonProperty("directories")]
		public List<string> Directories { get; set; }
	}
}
