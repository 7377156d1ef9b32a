using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// A field of a class that is mapped to the database.
	/// </summary>
	public class FieldDescriptor
	{
		internal const string ElementName = "FieldDescriptor";

		internal FieldDescriptor(XElement fieldElement)
		{
			FieldName = (string) fieldElement.Attribute("FieldName");
		}

		public string FieldName { get; private set; }

		internal XElement ToXElement()
		{
			return new XElement(ElementName, DescriptorRepository.OptionalAttribute("FieldName", FieldName));
		}
	}
}
