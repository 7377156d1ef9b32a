/*
 * Checks that loading, inserting Ids and writing a repository behave as the menus expect. Each
 * test gets its own random temporary folder, created in the constructor and deleted with its
 * contents in Dispose, so files written by one test never meet another's.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using DomainObjects.Metadata;
using Xunit;

namespace Mapper.Tests
{
	/// <summary>
	/// The rules of the repository file that the File and Repository menus rest on.
	/// </summary>
	public class DescriptorRepositoryTests : IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public DescriptorRepositoryTests()
		{
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string WriteFile(string fileName, string content)
		{
			string path = Path.Combine(_folder, fileName);
			File.WriteAllText(path, content);
			return path;
		}

		[Fact]
		public void LoadingChecksTheSchemaOrInsertsIdsOnlyWhenAsked()
		{
			// The Unknown element is not in the schema, so the file loads when no validation is
			// asked for but fails when it is. The reference has no Id, so inserting gives it "1",
			// the lowest free number.
			string path = WriteFile("repository.xml", "<DescriptorRepository><ClassDescriptor ClassName=\"A\">" +
				"<ReferenceDescriptor RelatedClassName=\"A\" /><Unknown /></ClassDescriptor></DescriptorRepository>");

			DescriptorRepository plain = DescriptorRepository.LoadFromFileSystem(path, false, false);
			Assert.False(plain.IsEdited);
			Assert.Null(plain.DeclaredClassDescriptors[0].DeclaredReferenceDescriptors[0].Id);

			XmlSchemaException failure = Assert.Throws<XmlSchemaException>(
				() => DescriptorRepository.LoadFromFileSystem(path, true, false));
			// The whole file is on one line, and GetSchemaMessages prefixes each message with its
			// line and position.
			Assert.StartsWith("Line 1, position ", failure.Message);
			Assert.Contains("Unknown", failure.Message);

			DescriptorRepository withIds = DescriptorRepository.LoadFromFileSystem(path, false, true);
			Assert.True(withIds.IsEdited);
			Assert.Equal("1", withIds.DeclaredClassDescriptors[0].DeclaredReferenceDescriptors[0].Id);
		}

		[Fact]
		public void WhatIsWrittenLoadsBackTheSame()
		{
			// This is the README example copied beside the test assembly; loading it with both
			// flags both validates it and numbers its relationships.
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository.xml");
			DescriptorRepository descriptorRepository = DescriptorRepository.LoadFromFileSystem(path, true, true);
			string written = Path.Combine(_folder, "written.xml");
			string copy = Path.Combine(_folder, "copy.xml");

			descriptorRepository.WriteToFile(written);
			Assert.Equal(written, descriptorRepository.CurrentFilePath);
			Assert.False(descriptorRepository.IsEdited);

			DescriptorRepository.LoadFromFileSystem(written, true, false).WriteCopyToFile(copy);
			Assert.Equal(File.ReadAllText(written), File.ReadAllText(copy));
			// The example's three relationships receive Ids 2, 3 and 4, so it already uses 1.
			// Apart from those Ids, the copy must match the source text up to leading and trailing
			// whitespace.
			Assert.Equal(File.ReadAllText(path).Replace("RelatedClassName=\"Shop.Order\"", "RelatedClassName=\"Shop.Order\" Id=\"2\"")
				.Replace("RelatedClassName=\"Shop.Customer\"", "RelatedClassName=\"Shop.Customer\" Id=\"3\"")
				.Replace("RelatedClassName=\"Shop.OrderLine\"", "RelatedClassName=\"Shop.OrderLine\" Id=\"4\"").Trim(),
				File.ReadAllText(copy).Trim());
		}

		[Fact]
		public void InsertedIdsSkipTheUsedOnesAndNoneMissingLeavesTheRepositoryUnedited()
		{
			string path = WriteFile("repository.xml", "<DescriptorRepository><ClassDescriptor ClassName=\"A\">" +
				"<ReferenceDescriptor RelatedClassName=\"A\" /><CollectionDescriptor RelatedClassName=\"A\" Id=\"2\" />" +
				"<CollectionDescriptor RelatedClassName=\"A\" /><CollectionDescriptor RelatedClassName=\"A\" Id=\"1\" />" +
				"</ClassDescriptor></DescriptorRepository>");
			DescriptorRepository descriptorRepository = DescriptorRepository.LoadFromFileSystem(path, false, false);

			// Trace: the used Ids are {2, 1}. The reference comes first and gets 3, since 1 and 2
			// are taken. The collection without an Id then gets 4, and the collections that have
			// Ids keep them.
			descriptorRepository.InsertRelationshipDescriptorIds();
			ClassDescriptor classDescriptor = descriptorRepository.DeclaredClassDescriptors[0];
			Assert.Equal("3", classDescriptor.DeclaredReferenceDescriptors[0].Id);
			Assert.Equal(new[] { "2", "4", "1" }, classDescriptor.DeclaredCollectionDescriptors.Select(c => c.Id));

			// Writing clears IsEdited, so the second call, finding nothing missing, must leave it
			// cleared.
			descriptorRepository.WriteToFile(path);
			Assert.Equal(new[] { "Every RelationshipDescriptor has an Id already." },
				descriptorRepository.InsertRelationshipDescriptorIds());
			Assert.False(descriptorRepository.IsEdited);
		}
	}
}
