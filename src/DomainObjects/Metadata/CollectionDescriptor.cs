using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// A relationship to many objects of the related class.
	/// </summary>
	public class CollectionDescriptor : RelationshipDescriptor
	{
		internal CollectionDescriptor(XElement collectionElement)
			: base(collectionElement)
		{
		}
	}
}
