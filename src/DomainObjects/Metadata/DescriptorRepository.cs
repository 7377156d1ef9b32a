using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using DomainObjects.Contract;

namespace DomainObjects.Metadata
{
	/// <summary>
	/// The classes of an object-relational mapping, kept in one XML file whose schema,
	/// DescriptorRepository.xsd, is embedded in the program.
	/// </summary>
	public class DescriptorRepository
	{
		#region Fields

		private const string ElementName = "DescriptorRepository";
		private const string SchemaResourceName = "DomainObjects.Metadata.DescriptorRepository.xsd";
		private readonly List<ClassDescriptor> _declaredClassDescriptors = new List<ClassDescriptor>();

		#endregion Fields

		#region Properties

		/// <summary>
		/// True after a change that is not written yet.
		/// </summary>
		public bool IsEdited { get; private set; }

		/// <summary>
		/// The file the repository was read from or last written to; null for a new repository.
		/// </summary>
		public string CurrentFilePath { get; private set; }

		/// <summary>
		/// Every class of the repository, in file order.
		/// </summary>
		public List<ClassDescriptor> DeclaredClassDescriptors
		{
			get
			{
				return _declaredClassDescriptors;
			}
		}

		#endregion Properties

		#region Files

		/// <summary>
		/// Reads a repository file and makes it current, not edited. A missing file, or one that
		/// is not XML or not a repository, throws. With validateAgainstSchema the file must also
		/// meet the schema; with insertRelationshipDescriptorIds the relationships that lack an Id
		/// get one, which leaves the repository edited when any was set.
		/// </summary>
		public static DescriptorRepository LoadFromFileSystem(string path,
			bool validateAgainstSchema, bool insertRelationshipDescriptorIds)
		{
			XElement repositoryElement = XDocument.Load(path).Root;
			if (repositoryElement.Name != ElementName)
			{
				throw new XmlException(string.Format("The root element is <{0}>, not <{1}>.",
					repositoryElement.Name, ElementName));
			}

			if (validateAgainstSchema)
			{
				List<string> schemaMessages;
				using (XmlReader fileReader = XmlReader.Create(path))
				{
					schemaMessages = GetSchemaMessages(fileReader);
				}
				if (!ValidationUtil.IsEmpty(schemaMessages))
				{
					throw new XmlSchemaException(string.Join("\r\n", schemaMessages));
				}
			}

			DescriptorRepository descriptorRepository = new DescriptorRepository();
			descriptorRepository.CurrentFilePath = path;
			foreach (XElement classElement in repositoryElement.Elements(ClassDescriptor.ElementName))
			{
				descriptorRepository._declaredClassDescriptors.Add(
					new ClassDescriptor(descriptorRepository, classElement));
			}

			if (insertRelationshipDescriptorIds)
			{
				descriptorRepository.InsertRelationshipDescriptorIds();
			}
			return descriptorRepository;
		}

		/// <summary>
		/// Writes the repository, which then is current and not edited.
		/// </summary>
		public void WriteToFile(string path)
		{
			WriteCopyToFile(path);
			CurrentFilePath = path;
			IsEdited = false;
		}

		/// <summary>
		/// Writes the repository elsewhere; the current file and IsEdited stay as they are.
		/// </summary>
		public void WriteCopyToFile(string path)
		{
			ToXDocument().Save(path);
		}

		/// <summary>
		/// The current file's name, empty when there is none.
		/// </summary>
		public string GetFileName()
		{
			return ValidationUtil.IsNullOrEmpty(CurrentFilePath) ? string.Empty : Path.GetFileName(CurrentFilePath);
		}

		/// <summary>
		/// The current file's folder, empty when there is none.
		/// </summary>
		public string GetDirectoryName()
		{
			return ValidationUtil.IsNullOrEmpty(CurrentFilePath) ? string.Empty : Path.GetDirectoryName(CurrentFilePath);
		}

		#endregion Files

		#region Operations

		/// <summary>
		/// Gives each reference and collection with no Id the lowest number no relationship uses,
		/// in file order, and returns a message for each Id set, or one saying none was missing.
		/// </summary>
		public List<string> InsertRelationshipDescriptorIds()
		{
			HashSet<string> usedIds = new HashSet<string>(_declaredClassDescriptors
				.SelectMany(classDescriptor => classDescriptor.GetDeclaredRelationshipDescriptors())
				.Where(relationshipDescriptor => !ValidationUtil.IsNullOrEmpty(relationshipDescriptor.Id))
				.Select(relationshipDescriptor => relationshipDescriptor.Id));

			List<string> messages = new List<string>();
			int nextId = 1;
			foreach (ClassDescriptor classDescriptor in _declaredClassDescriptors)
			{
				foreach (RelationshipDescriptor relationshipDescriptor in classDescriptor.GetDeclaredRelationshipDescriptors())
				{
					if (ValidationUtil.IsNullOrEmpty(relationshipDescriptor.Id))
					{
						while (usedIds.Contains(nextId.ToString(CultureInfo.InvariantCulture)))
						{
							nextId++;
						}
						relationshipDescriptor.Id = nextId.ToString(CultureInfo.InvariantCulture);
						usedIds.Add(relationshipDescriptor.Id);
						messages.Add(string.Format("{0} from {1} to {2}: Id set to {3}.",
							relationshipDescriptor.ElementName, classDescriptor.ClassName,
							relationshipDescriptor.RelatedClassName, relationshipDescriptor.Id));
					}
				}
			}

			if (ValidationUtil.IsEmpty(messages))
			{
				messages.Add("Every RelationshipDescriptor has an Id already.");
			}
			else
			{
				IsEdited = true;
			}
			return messages;
		}

		/// <summary>
		/// Checks the repository, as it would be written, against the schema and returns the
		/// schema's messages with their line and position, or one saying it is valid.
		/// </summary>
		public List<string> ValidateAgainstSchema()
		{
			// Read back as text, so that the messages' lines are those of the written file.
			StringWriter repositoryWriter = new StringWriter();
			ToXDocument().Save(repositoryWriter);

			List<string> messages;
			using (XmlReader repositoryReader = XmlReader.Create(new StringReader(repositoryWriter.ToString())))
			{
				messages = GetSchemaMessages(repositoryReader);
			}

			if (ValidationUtil.IsEmpty(messages))
			{
				messages.Add("The repository is valid.");
			}
			return messages;
		}

		#endregion Operations

		#region Helper methods

		internal static XAttribute OptionalAttribute(string name, string value)
		{
			return value == null ? null : new XAttribute(name, value);
		}

		private XDocument ToXDocument()
		{
			return new XDocument(new XElement(ElementName,
				_declaredClassDescriptors.Select(classDescriptor => classDescriptor.ToXElement())));
		}

		private static List<string> GetSchemaMessages(XmlReader xmlReader)
		{
			List<string> messages = new List<string>();

			XmlReaderSettings validatingSettings = new XmlReaderSettings();
			validatingSettings.ValidationType = ValidationType.Schema;
			using (Stream schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName))
			{
				validatingSettings.Schemas.Add(null, XmlReader.Create(schemaStream));
			}
			validatingSettings.ValidationEventHandler += delegate(object sender, ValidationEventArgs e)
			{
				messages.Add(string.Format("Line {0}, position {1}: {2}",
					e.Exception.LineNumber, e.Exception.LinePosition, e.Message));
			};

			using (XmlReader validatingReader = XmlReader.Create(xmlReader, validatingSettings))
			{
				while (validatingReader.Read())
				{
				}
			}
			return messages;
		}

		#endregion Helper methods
	}
}
