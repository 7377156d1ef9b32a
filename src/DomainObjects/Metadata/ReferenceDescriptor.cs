using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// A relationship to one object of the related class.
	/// </summary>
	public class ReferenceDescriptor : RelationshipDescriptor
	{
		internal ReferenceDescriptor(XElement referenceElement)
			: base(referenceElement)
		{
		}
	}
}
