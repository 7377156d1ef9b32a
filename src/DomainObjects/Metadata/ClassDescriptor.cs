/*
 * Builds one mapped class from its XML element and writes it back again. The constructor reads the
 * name, the optional superclass name and the optional primary key, then the declared fields,
 * references and collections, each into its own descriptor. ToXElement emits them again in a fixed
 * order. The repository passed in is kept so that GetSubClassDescriptors can search its class
 * list, so that list must already hold every class when it is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// A mapped class with the fields, references and collections it declares itself.
	/// </summary>
	public class ClassDescriptor
	{
		internal const string ElementName = "ClassDescriptor";
		private readonly DescriptorRepository _descriptorRepository;
		private readonly string _superClassName;
		private readonly List<FieldDescriptor> _declaredNonPrimaryKeyFieldDescriptors;
		private readonly List<ReferenceDescriptor> _declaredReferenceDescriptors;
		private readonly List<CollectionDescriptor> _declaredCollectionDescriptors;

		/// <summary>
		/// Only the element's direct children are read, so fields nested inside the
		/// PrimaryKeyDescriptor element go to the primary key and not to the non-primary-key list.
		/// </summary>
		internal ClassDescriptor(DescriptorRepository descriptorRepository, XElement classElement)
		{
			_descriptorRepository = descriptorRepository;
			// A missing attribute casts to null rather than throwing, so ClassName and the
			// superclass name may both be null.
			ClassName = (string) classElement.Attribute("ClassName");
			_superClassName = (string) classElement.Attribute("SuperClassName");

			XElement primaryKeyElement = classElement.Element(PrimaryKeyDescriptor.ElementName);
			if (primaryKeyElement != null)
			{
				DeclaredPrimaryKeyDescriptor = new PrimaryKeyDescriptor(primaryKeyElement);
			}
			_declaredNonPrimaryKeyFieldDescriptors = classElement.Elements(FieldDescriptor.ElementName)
				.Select(fieldElement => new FieldDescriptor(fieldElement)).ToList();
			_declaredReferenceDescriptors = classElement.Elements("ReferenceDescriptor")
				.Select(referenceElement => new ReferenceDescriptor(referenceElement)).ToList();
			_declaredCollectionDescriptors = classElement.Elements("CollectionDescriptor")
				.Select(collectionElement => new CollectionDescriptor(collectionElement)).ToList();
		}

		public string ClassName { get; private set; }

		/// <summary>
		/// Null when the class declares no primary key.
		/// </summary>
		public PrimaryKeyDescriptor DeclaredPrimaryKeyDescriptor { get; private set; }

		public List<FieldDescriptor> DeclaredNonPrimaryKeyFieldDescriptors
		{
			get
			{
				return _declaredNonPrimaryKeyFieldDescriptors;
			}
		}

		public List<ReferenceDescriptor> DeclaredReferenceDescriptors
		{
			get
			{
				return _declaredReferenceDescriptors;
			}
		}

		public List<CollectionDescriptor> DeclaredCollectionDescriptors
		{
			get
			{
				return _declaredCollectionDescriptors;
			}
		}

		/// <summary>
		/// The repository's classes that name this one as their superclass, in file order.
		/// </summary>
		public List<ClassDescriptor> GetSubClassDescriptors()
		{
			// The list is searched again on every call, and names are compared exactly; a class
			// with no SuperClassName never matches.
			return _descriptorRepository.DeclaredClassDescriptors
				.Where(classDescriptor => classDescriptor._superClassName != null &&
					classDescriptor._superClassName == ClassName)
				.ToList();
		}

		/// <summary>
		/// References first, then collections, as they are written.
		/// </summary>
		internal IEnumerable<RelationshipDescriptor> GetDeclaredRelationshipDescriptors()
		{
			// Cast lets the two differently typed lists be joined as one lazy sequence.
			// InsertRelationshipDescriptorIds numbers relationships in this order: references
			// before collections.
			return _declaredReferenceDescriptors.Cast<RelationshipDescriptor>().Concat(_declaredCollectionDescriptors);
		}

		internal XElement ToXElement()
		{
			// XElement skips null content, so absent attributes and a missing primary key stay
			// absent. Relationships are written references first, so a file that mixed the two
			// kinds is written back regrouped.
			return new XElement(ElementName,
				DescriptorRepository.OptionalAttribute("ClassName", ClassName),
				DescriptorRepository.OptionalAttribute("SuperClassName", _superClassName),
				DeclaredPrimaryKeyDescriptor == null ? null : DeclaredPrimaryKeyDescriptor.ToXElement(),
				_declaredNonPrimaryKeyFieldDescriptors.Select(fieldDescriptor => fieldDescriptor.ToXElement()),
				GetDeclaredRelationshipDescriptors().Select(relationshipDescriptor => relationshipDescriptor.ToXElement()));
		}
	}
}
