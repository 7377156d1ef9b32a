using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// What a reference and a collection share: the class they relate to and the Id that names
	/// the relationship across the repository, empty until one is set.
	/// </summary>
	public abstract class RelationshipDescriptor
	{
		private readonly string _elementName;

		protected RelationshipDescriptor(XElement relationshipElement)
		{
			_elementName = relationshipElement.Name.LocalName;
			RelatedClassName = (string) relationshipElement.Attribute("RelatedClassName");
			Id = (string) relationshipElement.Attribute("Id");
		}

		public string RelatedClassName { get; private set; }

		public string Id { get; internal set; }

		/// <summary>
		/// ReferenceDescriptor or CollectionDescriptor, as in the file.
		/// </summary>
		internal string ElementName
		{
			get
			{
				return _elementName;
			}
		}

		internal XElement ToXElement()
		{
			return new XElement(_elementName,
				DescriptorRepository.OptionalAttribute("RelatedClassName", RelatedClassName),
				DescriptorRepository.OptionalAttribute("Id", Id));
		}
	}
}
