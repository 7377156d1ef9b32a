/*
 * Drives the program's main window through its menus and checks its title, tree, output pane,
 * status bar and dialogs. Modal dialogs are answered by a Dialogs instance created per test, which
 * records each dialog it sees, so answers must be queued before the click that brings a dialog up.
 * Parallel runs are turned off because the tests share Application.OpenForms and the timer that
 * answers dialogs. Each test copies the example or writes its own file into a fresh temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using DomainObjects.Mapper;
using DomainObjects.Metadata;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mapper.Tests
{
	/// <summary>
	/// The jobs of shared/JOBS.md, run through the menus of the program's own window.
	/// </summary>
	public class MapperFormTests : IDisposable
	{
		/// <summary>
		/// A random per-test folder; Dispose deletes it with everything in it.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Polling for dialogs starts as soon as the test object is built, so a dialog that a menu
		/// click opens is answered or closed instead of blocking the test.
		/// </summary>
		private readonly Dialogs _dialogs = new Dialogs();

		public MapperFormTests()
		{
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			_dialogs.Dispose();
			Directory.Delete(_folder, true);
		}

		#region Helpers

		/// <summary>
		/// A copy of the README's example in the test's own folder.
		/// </summary>
		private string Example(string fileName = "repository.xml")
		{
			string path = Path.Combine(_folder, fileName);
			// The example is copied rather than used in place, because several tests write to it.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository.xml"), path);
			return path;
		}

		private string WriteFile(string fileName, string content)
		{
			string path = Path.Combine(_folder, fileName);
			File.WriteAllText(path, content);
			return path;
		}

		private static MenuItem Item(MapperForm form, string menu, string item = null)
		{
			// Menu texts carry an & for access keys, which is stripped before comparing. Single
			// throws when a name matches no item or several, which fails the test.
			MenuItem menuItem = form.Menu.MenuItems.Cast<MenuItem>().Single(m => m.Text.Replace("&", "") == menu);
			return item == null ? menuItem : menuItem.MenuItems.Cast<MenuItem>().Single(m => m.Text.Replace("&", "") == item);
		}

		private static void Click(MapperForm form, string menu, string item)
		{
			Item(form, menu, item).PerformClick();
		}

		private static IEnumerable<Control> AllControls(Control parent)
		{
			// Depth-first: each child comes before its own descendants.
			return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
		}

		private static string Output(MapperForm form)
		{
			// Single also asserts that the whole window holds exactly one text box, the output
			// pane's.
			return AllControls(form).OfType<TextBox>().Single().Text;
		}

		private static DescriptorRepositoryTreeView Tree(MapperForm form)
		{
			// Only the form's direct children are searched.
			return form.Controls.OfType<DescriptorRepositoryTreeView>().Single();
		}

		private static MapperForm Opened(string path)
		{
			MapperForm form = new MapperForm();
			// The test fails here if opening reports false.
			Assert.True(form.OpenDescriptorRepository(path));
			return form;
		}

		/// <summary>
		/// Starts the program as Mapper.exe does and runs whileShown once its window shows, then
		/// closes the window.
		/// </summary>
		private static void RunApp(string[] args, Action<MapperForm> whileShown)
		{
			// Main runs its own message loop on this thread and returns only when the window
			// closes. The timer ticks inside that loop, finds the shown MapperForm, runs the
			// checks and closes the form, which ends Main. A failure thrown in the tick is kept
			// here and rethrown after Main returns, keeping its original stack trace.
			Exception failure = null;
			using (Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate
				{
					MapperForm form = Application.OpenForms.OfType<MapperForm>().FirstOrDefault(f => f.Visible);
					if (form != null)
					{
						// Stopped first, so whileShown runs only once even if it pumps messages
						// and the timer would tick again.
						timer.Stop();
						try
						{
							whileShown(form);
						}
						catch (Exception caughtException)
						{
							failure = caughtException;
						}
						// Closed even when the checks fail; otherwise Main would not return.
						form.Close();
					}
				};
				timer.Start();
				// Mapper.App and its Main are non-public, so they are reached by reflection, with
				// the arguments passed as one string array. If Main shows no window, the tick
				// never finds a form and whileShown never runs.
				typeof(MapperForm).Assembly.GetType("Mapper.App")
					.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			}
			if (failure != null)
			{
				ExceptionDispatchInfo.Capture(failure).Throw();
			}
		}

		#endregion Helpers

		/// <summary>
		/// The output pane docks between the tree and the status bar. The tree's bottom meets the
		/// pane's top, the pane's bottom meets the status bar's top, and the status bar reaches the
		/// bottom of the client area.
		/// </summary>
		[Fact]
		public void StartShowsAnEmptyWindowWithTheOutputPaneAboveTheStatusBar()
		{
			bool shown = false;
			RunApp(new string[0], form =>
			{
				shown = true;
				Assert.Equal("Mapper - []", form.Text);
				Assert.Empty(Tree(form).Nodes);
				Control pane = AllControls(form).OfType<TextBox>().Single().Parent;
				StatusBar statusBar = form.Controls.OfType<StatusBar>().Single();
				Assert.True(pane.Visible);
				Assert.Equal(Tree(form).Bottom, pane.Top);
				Assert.Equal(pane.Bottom, statusBar.Top);
				Assert.Equal(form.ClientSize.Height, statusBar.Bottom);
				Assert.False(Item(form, "Repository").Enabled);
				Assert.False(Item(form, "File", "Save").Enabled);
				Assert.False(Item(form, "File", "Save As...").Enabled);
				Assert.False(Item(form, "File", "Save Copy As...").Enabled);
			});
			// Proves that whileShown ran, since otherwise none of its assertions would have been
			// checked.
			Assert.True(shown);
			Assert.Empty(_dialogs.Shown);
		}

		[Fact]
		public void StartWithAFileShowsItsClasses()
		{
			string path = Example();
			RunApp(new[] { path }, form =>
			{
				Assert.Equal("Mapper - [repository.xml]", form.Text);
				Assert.Equal("Opened repository file at " + path, Output(form));
				// Classes appear as top-level nodes in file order, subclasses included.
				Assert.Equal(new[] { "Customer", "PreferredCustomer", "Address", "Order", "OrderLine" },
					Tree(form).Nodes.Cast<TreeNode>().Select(node => node.Text));
			});
			Assert.Empty(_dialogs.Shown);
		}

		[Fact]
		public void StartWithAMissingOrMalformedFileOrTwoArgumentsShowsABox()
		{
			string malformed = WriteFile("malformed.xml", "<DescriptorRepository><ClassDescriptor>");
			string wrongRoot = WriteFile("wrongRoot.xml", "<Repository />");
			// Opening can fail in three ways: the file is absent, is not well-formed XML, or has
			// another root element. Each must show one box and leave an empty window.
			foreach (string path in new[] { Path.Combine(_folder, "missing.xml"), malformed, wrongRoot })
			{
				_dialogs.Answer("OK");
				RunApp(new[] { path }, form =>
				{
					Assert.Equal("Mapper - []", form.Text);
					Assert.Empty(Tree(form).Nodes);
				});
				Assert.StartsWith("Mapper: Can't open file: " + path, _dialogs.Shown.Last());
			}

			_dialogs.Answer("OK");
			// With two arguments the usage box is shown and no window opens; whileShown would fail
			// the test if it ever ran.
			RunApp(new[] { "a.xml", "b.xml" }, form => Assert.Fail("no window"));
			Assert.Equal("Mapper: usage: mapper.exe [repositoryFile]", _dialogs.Shown.Last());
			// The count is the three open failures plus the usage box, with no other dialog.
			Assert.Equal(4, _dialogs.Shown.Count);
		}

		[Fact]
		public void NewCreatesAnEmptyRepository()
		{
			using (MapperForm form = new MapperForm())
			{
				Click(form, "File", "New");

				Assert.Equal("Created repository.", Output(form));
				Assert.Empty(Tree(form).Nodes);
				Assert.True(Item(form, "Repository").Enabled);
				Assert.True(Item(form, "File", "Save As...").Enabled);
				Assert.False(Item(form, "File", "Save").Enabled);
			}
		}

		[Fact]
		public void NewCancelledAtTheSavePromptKeepsTheRepositoryAndSaysNothing()
		{
			using (MapperForm form = Opened(Example()))
			{
				// Setting Ids marks the repository edited, so New must prompt before discarding
				// it.
				Click(form, "Repository", "Set RelationshipDescriptor Ids");
				string output = Output(form);
				_dialogs.Answer("Cancel");

				Click(form, "File", "New");

				// Cancel at the prompt leaves the title, output and tree as they were; the * in
				// the title marks unsaved edits.
				Assert.Equal("Mapper: Save changes?", _dialogs.Shown.Single());
				Assert.Equal(output, Output(form));
				Assert.Equal("Mapper - [repository.xml*]", form.Text);
				Assert.Equal(5, Tree(form).Nodes.Count);
			}
		}

		[Fact]
		public void OpenLoadsTheChosenFileAndCancelKeepsWhatWasOpen()
		{
			string path = Example();
			using (MapperForm form = new MapperForm())
			{
				// The folder the user goes to in the dialog.
				((FileDialog) typeof(MapperForm).GetField("_openFileDialog", BindingFlags.NonPublic | BindingFlags.Instance)
					.GetValue(form)).InitialDirectory = _folder;
				// The file name is typed into the dialog's name box, relative to the folder set
				// above.
				_dialogs.Answer("Open", "repository.xml");
				Click(form, "File", "Open...");
				Assert.Equal("Mapper - [repository.xml]", form.Text);
				Assert.Equal(5, Tree(form).Nodes.Count);

				// Only the file dialog is answered here. Cancelling it keeps the repository and
				// output from the first open, and two dialogs are seen in all.
				_dialogs.Answer("Cancel");
				Click(form, "File", "Open...");
				Assert.Equal("Mapper - [repository.xml]", form.Text);
				Assert.Equal(5, Tree(form).Nodes.Count);
				Assert.Equal("Opened repository file at " + path, Output(form));
				Assert.Equal(2, _dialogs.Shown.Count);
			}
		}

		[Fact]
		public void SaveWritesTheEditsToTheCurrentFile()
		{
			string path = Example();
			using (MapperForm form = Opened(path))
			{
				// Save becomes enabled only once there are edits.
				Click(form, "Repository", "Set RelationshipDescriptor Ids");
				Assert.True(Item(form, "File", "Save").Enabled);

				Click(form, "File", "Save");

				Assert.Equal("Mapper - [repository.xml]", form.Text);
				Assert.False(Item(form, "File", "Save").Enabled);
				Assert.Equal("Saved repository to " + path + ".", Output(form));
				// The file is reloaded to check that every relationship now has an Id, proving the
				// edits reached the disk.
				Assert.DoesNotContain(DescriptorRepository.LoadFromFileSystem(path, false, false).DeclaredClassDescriptors
					.SelectMany(c => c.DeclaredReferenceDescriptors.Cast<RelationshipDescriptor>().Concat(c.DeclaredCollectionDescriptors)),
					relationship => relationship.Id == null);
				Assert.Empty(_dialogs.Shown);
			}
		}

		[Fact]
		public void SaveAsWritesThereAndMakesItCurrent()
		{
			string newPath = Path.Combine(_folder, "saved.xml");
			using (MapperForm form = Opened(Example()))
			{
				_dialogs.Answer("Save", "saved.xml");
				Click(form, "File", "Save As...");

				Assert.Equal("Mapper - [saved.xml]", form.Text);
				// Validation on reload checks that Save As wrote a file that meets the schema.
				Assert.Equal(5, DescriptorRepository.LoadFromFileSystem(newPath, true, false).DeclaredClassDescriptors.Count);
			}
		}

		[Fact]
		public void SaveCopyAsWritesACopyAndKeepsTheCurrentFile()
		{
			string copyPath = Path.Combine(_folder, "copy.xml");
			using (MapperForm form = Opened(Example()))
			{
				Click(form, "Repository", "Set RelationshipDescriptor Ids");
				_dialogs.Answer("Save", "copy.xml");
				Click(form, "File", "Save Copy As...");

				// The title keeps the original file name and the *, because writing a copy changes
				// neither.
				Assert.Equal("Mapper - [repository.xml*]", form.Text);
				Assert.Equal("Saved a copy of repository to " + copyPath + ".", Output(form));
				Assert.True(File.Exists(copyPath));
			}
		}

		[Fact]
		public void ExitWithEditsAsksToSave()
		{
			string path = Example();
			string original = File.ReadAllText(path);
			// Cancel keeps the window open and the file unchanged. No closes the window without
			// writing. Yes writes the edited repository, so the file's text changes.
			foreach (string answer in new[] { "Cancel", "No", "Yes" })
			{
				MapperForm form = Opened(path);
				// The form is shown so that Visible tells whether Exit closed the window.
				form.Show();
				Click(form, "Repository", "Set RelationshipDescriptor Ids");
				_dialogs.Answer(answer);

				Click(form, "File", "Exit");

				Assert.Equal("Mapper: Save changes?", _dialogs.Shown.Last());
				Assert.Equal(answer == "Cancel", form.Visible);
				Assert.Equal(answer == "Yes", File.ReadAllText(path) != original);
				form.Dispose();
			}
		}

		[Fact]
		public void ViewOutputShowsTheClosedPaneAgain()
		{
			using (MapperForm form = new MapperForm())
			{
				form.Show();
				Control pane = AllControls(form).OfType<TextBox>().Single().Parent;
				// The pane's only button is its close button; clicking it removes the pane and its
				// text box from the window.
				AllControls(pane).OfType<Button>().Single().PerformClick();
				Assert.Empty(AllControls(form).OfType<TextBox>());

				// View Output must dock the pane again, once more directly above the status bar.
				Click(form, "View", "Output");

				TextBox output = AllControls(form).OfType<TextBox>().Single();
				Assert.True(output.Visible);
				Assert.Equal(form.Controls.OfType<StatusBar>().Single().Top, output.Parent.Bottom);
			}
		}

		[Fact]
		public void SetRelationshipDescriptorIdsListsEachIdAndMarksTheRepositoryEdited()
		{
			using (MapperForm form = Opened(Example()))
			{
				Click(form, "Repository", "Set RelationshipDescriptor Ids");

				// The example's three relationships receive 2, 3 and 4 in file order, each message
				// ended by CRLF.
				Assert.Equal(
					"CollectionDescriptor from Shop.Customer to Shop.Order: Id set to 2.\r\n" +
					"ReferenceDescriptor from Shop.Order to Shop.Customer: Id set to 3.\r\n" +
					"CollectionDescriptor from Shop.Order to Shop.OrderLine: Id set to 4.\r\n", Output(form));
				Assert.Equal("Mapper - [repository.xml*]", form.Text);
				Assert.True(Item(form, "File", "Save").Enabled);
			}
		}

		[Fact]
		public void RepositoryMessagesWithBracesAreShownAsTheyAre()
		{
			// Braces in class names and in an Id make sure messages are shown as built; any
			// further formatting pass would change or reject them.
			string path = WriteFile("braces.xml", "<DescriptorRepository><ClassDescriptor ClassName=\"A{0}\">" +
				"<ReferenceDescriptor RelatedClassName=\"A{0}\" Id=\"{1}\" /><ReferenceDescriptor RelatedClassName=\"A{0}\" />" +
				"</ClassDescriptor></DescriptorRepository>");
			using (MapperForm form = Opened(path))
			{
				Click(form, "Repository", "Set RelationshipDescriptor Ids");
				// The first reference keeps its Id {1}, which is not a number, so 1 is still free
				// and the second reference gets it.
				Assert.Equal("ReferenceDescriptor from A{0} to A{0}: Id set to 1.\r\n", Output(form));

				// The schema's message must quote the value {1} unchanged.
				Click(form, "Repository", "Validate");
				Assert.Contains("{1}", Output(form));
				Assert.Empty(_dialogs.Shown);
			}
		}

		[Fact]
		public void ValidateShowsEachProblemOrThatTheRepositoryIsValid()
		{
			// The file holds a RelatedClassName that names no class and an Id used twice, and
			// Validate must report exactly two problems.
			string path = WriteFile("mistakes.xml", "<DescriptorRepository><ClassDescriptor ClassName=\"A\">" +
				"<ReferenceDescriptor RelatedClassName=\"Missing\" Id=\"1\" /><CollectionDescriptor RelatedClassName=\"A\" Id=\"1\" />" +
				"</ClassDescriptor></DescriptorRepository>");
			using (MapperForm form = Opened(Example()))
			{
				Click(form, "Repository", "Validate");
				Assert.Equal("The repository is valid.\r\n", Output(form));

				// Opening another file while the repository is unedited asks nothing.
				Assert.True(form.OpenDescriptorRepository(path));
				Click(form, "Repository", "Validate");
				// Each problem is on its own line and starts with "Line ", as GetSchemaMessages
				// formats it.
				string[] problems = Output(form).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				Assert.Equal(2, problems.Length);
				Assert.All(problems, problem => Assert.StartsWith("Line ", problem));
				Assert.Empty(_dialogs.Shown);
			}
		}

		[Fact]
		public void HelpAboutShowsTheAboutBox()
		{
			using (MapperForm form = new MapperForm())
			{
				_dialogs.Answer("OK");
				Click(form, "Help", "About...");
				Assert.StartsWith("About Mapper: Mapper by", _dialogs.Shown.Single());
			}
		}

		[Fact]
		public void TreeShowsEachClassWithItsFoldersAndIcons()
		{
			using (MapperForm form = Opened(Example()))
			{
				TreeNode customer = Tree(form).Nodes[0];
				// Twelve images in all. A class node uses 0, and 1 when selected; folders use 8,
				// subclasses 6, fields 10, references 2 and collections 4, as the asserts below
				// check.
				Assert.Equal(12, Tree(form).ImageList.Images.Count);
				Assert.Equal(new[] { 0, 1 }, new[] { customer.ImageIndex, customer.SelectedImageIndex });
				Assert.Equal(new[] { "Subclasses", "Fields", "References", "Collections" },
					customer.Nodes.Cast<TreeNode>().Select(folder => folder.Text));
				Assert.All(customer.Nodes.Cast<TreeNode>(), folder => Assert.Equal(8, folder.ImageIndex));
				// Each child's text is joined with its image index, so one comparison checks both.
				string[][] children = customer.Nodes.Cast<TreeNode>()
					.Select(folder => folder.Nodes.Cast<TreeNode>().Select(node => node.Text + node.ImageIndex).ToArray()).ToArray();
				Assert.Equal(new[] { "PreferredCustomer6" }, children[0]);
				Assert.Equal(new[] { "CustomerId10", "Name10", "Email10" }, children[1]);
				Assert.Equal(new[] { "Address2" }, children[2]);
				Assert.Equal(new[] { "Order4" }, children[3]);
			}
		}

		[Fact]
		public void TreeEndsItsUpdateWhenAClassCannotBeShown()
		{
			// The class element has no ClassName. Opening must fail with a box and leave the
			// cursor reset to the default.
			string path = WriteFile("noName.xml", "<DescriptorRepository><ClassDescriptor /></DescriptorRepository>");
			using (MapperForm form = new MapperForm())
			{
				_dialogs.Answer("OK");
				Assert.False(form.OpenDescriptorRepository(path));

				Assert.StartsWith("Mapper: Can't open file: " + path, _dialogs.Shown.Single());
				// Cursor.Current is process-wide, so a wait cursor left set would show here.
				Assert.Equal(Cursors.Default, Cursor.Current);
			}
		}
	}
}
