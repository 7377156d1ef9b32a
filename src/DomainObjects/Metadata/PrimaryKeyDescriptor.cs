/*
 * Reads the FieldDescriptor children of a PrimaryKeyDescriptor element into a list and writes them
 * back in the same order. A key made of several fields therefore keeps its field order through a
 * load and save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// The fields that together identify an object of a class.
	/// </summary>
	public class PrimaryKeyDescriptor
	{
		internal const string ElementName = "PrimaryKeyDescriptor";
		private readonly List<FieldDescriptor> _fieldDescriptors;

		internal PrimaryKeyDescriptor(XElement primaryKeyElement)
		{
			_fieldDescriptors = primaryKeyElement.Elements(FieldDescriptor.ElementName)
				.Select(fieldElement => new FieldDescriptor(fieldElement)).ToList();
		}

		public List<FieldDescriptor> FieldDescriptors
		{
			get
			{
				return _fieldDescriptors;
			}
		}

		internal XElement ToXElement()
		{
			return new XElement(ElementName, _fieldDescriptors.Select(fieldDescriptor => fieldDescriptor.ToXElement()));
		}
	}
}
