using System;

namespace App.Models
{
	/// <summary>
	/// Terminal identity. HasValidDeviceGuid is true only when DeviceGuid is not Guid.Empty.
	/// </summary>
	public class TerminalInfo
	{
		public Guid DeviceGuid { get; set; } = Guid.Empty;
		public bool HasValidDeviceGuid => DeviceGuid != Guid.Empty;
	}
}
