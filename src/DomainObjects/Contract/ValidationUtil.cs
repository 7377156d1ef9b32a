using System.Collections.Generic;

namespace DomainObjects.Contract
{
	public static class ValidationUtil
	{
		/// <summary>
		/// True for a null list as well as for one with no items.
		/// </summary>
		public static bool IsEmpty(List<string> values)
		{
			return values == null || values.Count == 0;
		}

		public static bool IsNullOrEmpty(string value)
		{
			return string.IsNullOrEmpty(value);
		}
	}
}
