using System;

namespace DomainObjects.Contract
{
	/// <summary>
	/// Wraps a failure for the end-user, who is shown its DomainObjectsMessage.
	/// </summary>
	public class DomainObjectsException : Exception
	{
		public DomainObjectsException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}

		/// <summary>
		/// The message of the wrapped failure.
		/// </summary>
		public string DomainObjectsMessage
		{
			get
			{
				return InnerException.Message;
			}
		}
	}
}
