using System;

namespace DomainObjects.Contract
{
	/// <summary>
	/// Checks a caller's side of a contract and throws when it is broken.
	/// </summary>
	public static class Assert
	{
		public static void Precondition(bool condition, string message)
		{
			if (!condition)
			{
				throw new ArgumentException(message);
			}
		}

		public static void NotNullPrecondition(object value, string name)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}
	}
}
