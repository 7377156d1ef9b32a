/*
 * Shows a descriptor repository as a tree with one top-level node per declared class. Each class
 * node holds four folder nodes: subclasses, fields, references and collections. UpdateView
 * rebuilds the whole tree on every call. The image indices it gives each node point into the
 * twelve icons that InitializeImageList loads in a fixed order, gray for unselected and colored
 * for selected. Class, subclass, reference and collection nodes carry their descriptor in Tag;
 * field and folder nodes carry nothing.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DomainObjects.Contract;
using DomainObjects.Metadata;

namespace DomainObjects.Mapper
{
	public class DescriptorRepositoryTreeView : TreeView
	{
		public DescriptorRepositoryTreeView()
		{
			this.BorderStyle = BorderStyle.FixedSingle;
			this.Dock = DockStyle.Fill;
			this.BackColor = Color.White;
			this.Font = new Font("Courier New", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);

			this.Visible = true;
			// Must run before any nodes are built, since every node's image indices point into
			// this list.
			InitializeImageList();
		}

		public void UpdateView(DescriptorRepository descriptorRepository)
		{
			if (descriptorRepository != null)
			{
				this.Visible = true;
				Cursor.Current = Cursors.WaitCursor;
				// BeginUpdate holds off repainting until EndUpdate in the finally block, so the
				// rebuild is drawn once.
				this.BeginUpdate();
				try
				{
					// Clearing first keeps Nodes[i] in step with the counter i, which indexes the
					// class node added in this pass.
					this.Nodes.Clear();

					int i = 0;
					foreach (ClassDescriptor classDescriptor in descriptorRepository.DeclaredClassDescriptors)
					{
						// Image 0 is the gray class icon shown unselected; 1 is the colored one
						// shown when selected.
						TreeNode classNode = new TreeNode(GetNonQualifiedClassName(classDescriptor.ClassName), 
							0, 1);
						classNode.Tag = classDescriptor;
						this.Nodes.Add(classNode);

						TreeNode subclassesFolderNode = new TreeNode("Subclasses", 8, 9);
						// Folders are added in a fixed order, so Nodes[0] is Subclasses, [1]
						// Fields, [2] References and [3] Collections; the index lookups below
						// depend on that order.
						this.Nodes[i].Nodes.Add(subclassesFolderNode);

						foreach (ClassDescriptor subClassDescriptor in classDescriptor.GetSubClassDescriptors())
						{
							TreeNode subClassNode = new TreeNode(GetNonQualifiedClassName(subClassDescriptor.ClassName), 
								6, 7); 
							subClassNode.Tag = subClassDescriptor;

							this.Nodes[i].Nodes[0].Nodes.Add(subClassNode);					
						}

						TreeNode fieldsFolderNode = new TreeNode("Fields", 8, 9);
						this.Nodes[i].Nodes.Add(fieldsFolderNode);

						// A class without a declared primary key gets only its non-key fields;
						// when key fields exist they are listed first.
						if (classDescriptor.DeclaredPrimaryKeyDescriptor != null)
						{
							foreach (FieldDescriptor fieldDescriptor in classDescriptor.DeclaredPrimaryKeyDescriptor.FieldDescriptors)
							{
								TreeNode fieldDescriptorNode = new TreeNode(fieldDescriptor.FieldName, 10, 11);
								this.Nodes[i].Nodes[1].Nodes.Add(fieldDescriptorNode);
							}
						}

						foreach (FieldDescriptor fieldDescriptor in classDescriptor.DeclaredNonPrimaryKeyFieldDescriptors)
						{
							TreeNode fieldDescriptorNode = new TreeNode(fieldDescriptor.FieldName, 10, 11);
							this.Nodes[i].Nodes[1].Nodes.Add(fieldDescriptorNode);
						}

						TreeNode referencesFolderNode = new TreeNode("References", 8, 9);
						this.Nodes[i].Nodes.Add(referencesFolderNode);

						foreach (ReferenceDescriptor referenceDescriptor in classDescriptor.DeclaredReferenceDescriptors)
						{
							TreeNode referenceDescriptorNode = new TreeNode(GetNonQualifiedClassName(referenceDescriptor.RelatedClassName), 
								2, 3); 
							referenceDescriptorNode.Tag = referenceDescriptor; 

							this.Nodes[i].Nodes[2].Nodes.Add(referenceDescriptorNode);
						}

						TreeNode collectionsFolderNode = new TreeNode("Collections", 8, 9);
						this.Nodes[i].Nodes.Add(collectionsFolderNode);

						foreach (CollectionDescriptor collectionDescriptor in classDescriptor.DeclaredCollectionDescriptors)
						{
							TreeNode collectionDescriptorNode = new TreeNode(GetNonQualifiedClassName(collectionDescriptor.RelatedClassName), 
								4, 5); 
							collectionDescriptorNode.Tag = collectionDescriptor; 

							this.Nodes[i].Nodes[3].Nodes.Add(collectionDescriptorNode);
						}

						i++;
					}
				}
				finally
				{
					// Also when an exception escapes the loop, so the wait cursor goes and
					// drawing resumes.
					Cursor.Current = Cursors.Default;
					this.EndUpdate();
				}
			}
			else
			{
				// A null repository just empties the tree, with no wait cursor or update batching.
				this.Nodes.Clear();
			}
		}

		private string GetNonQualifiedClassName(string qualifiedClassName)
		{
			// Keeps the text after the last dot: "A.B.Customer" gives LastIndexOf 3 and so
			// "Customer"; a name without a dot gives -1 + 1 = 0 and stays whole.
			return qualifiedClassName.Substring(qualifiedClassName.LastIndexOf('.') + 1);
		}

		private System.Drawing.Image GetIcon(string iconName)
		{
			// The icon name must match an embedded resource name in this assembly.
			return System.Drawing.Image.FromStream(
				Assembly.GetExecutingAssembly().GetManifestResourceStream(iconName));
		}

		private void InitializeImageList()
		{
			// The add order fixes the indices: 0/1 class, 2/3 reference, 4/5 collection, 6/7
			// subclass, 8/9 folder and 10/11 field, each gray then colored.
			this.ImageList = new ImageList();
			this.ImageList.Images.Add(GetIcon("icons.Class_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Class_colored.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Reference_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Reference_colored.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Collection_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Collection_colored.gif"));
			this.ImageList.Images.Add(GetIcon("icons.SubClass_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.SubClass_colored.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Folder_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Folder_colored.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Field_gray.gif"));
			this.ImageList.Images.Add(GetIcon("icons.Field_colored.gif"));
		}

		protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
		{
			base.OnBeforeSelect(e);
		}

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
		}
	}
}
