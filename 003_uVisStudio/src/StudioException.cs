using System;
using System.Security.Permissions;

namespace uVisStudio{  // this is a subclass of Exception
	public class StudioException : Exception{
		/// <summary>
		/// Holds the message text; the base Exception message is not set.
		/// </summary>
		public string Info = string.Empty;

		public StudioException(string info) {
			Info = info;
		}
	}
}
