/*
 * Main window of the mapper, holding one DescriptorRepository at a time. Menus let the user
 * create, open, save and validate it, and set its relationship descriptor ids. Any step that
 * replaces the repository first goes through CloseDescriptorRepository, which may ask to save
 * unsaved edits and can veto the step. Steps that change state end in SetMapperControlState, which
 * refreshes the title, the menu enablement, the Output text box and the tree. A docking manager
 * places the tree as its inner control, the status bar as its outer control and the Output panel
 * docked at the bottom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DomainObjects.Contract;
using DomainObjects.Metadata;
using Crownwood.Magic.Common;
using Crownwood.Magic.Docking;

namespace DomainObjects.Mapper
{
	public class MapperForm : Form 
    {
		#region Controls 
			
		private MainMenu _mainMenu;
		private MenuItem _fileMenu;		
		private MenuItem _fileNewMenuItem;
		private MenuItem _fileOpenMenuItem;
		private MenuItem _fileSaveMenuItem;
		private MenuItem _fileSaveAsMenuItem;
		private MenuItem _fileSaveCopyAsMenuItem;
		private MenuItem _fileSeparatorMenuItem;
		private MenuItem _fileExitMenuItem;
		private MenuItem _helpMenu;
		private MenuItem _helpAboutMenuItem;
		private SaveFileDialog _saveFileDialog;
		private OpenFileDialog _openFileDialog;		
		private MenuItem _repositoryMenu;
		private MenuItem _setRelationshipDescriptorIdsMenuItem;
		private StatusBar _statusBar;
		private TextBox _messageBox;
		private Crownwood.Magic.Docking.DockingManager dockingManager;
		private Crownwood.Magic.Docking.Content messageBoxContent;
		private System.ComponentModel.Container _components;
		private MenuItem viewMenu;
		private MenuItem viewOutputMenuItem;
        private DescriptorRepository _descriptorRepository;
		/// <summary>
		/// Save reuses the current file path when one exists; SaveAs and SaveCopyAs always ask for
		/// a path.
		/// </summary>
		protected enum SaveType 
		{
            Save,
            SaveAs,
            SaveCopyAs
        }
		private MenuItem _validateMenuItem;

		#endregion Controls 

		#region Constructors 
		
		public MapperForm() 
		{
			InitializeComponent();
			// Created before the tree view and status bar are set up, since they are registered as
			// its inner and outer controls.
			this.dockingManager = new DockingManager(this, VisualStyle.IDE);			
			InitializeDescriptorRepositoryTreeView();
			OpenMessagePanel();
			InitializeStatusBar();			
			// Runs last because it writes to the Output text box and rebuilds the tree, both
			// created just above; with no repository it disables the repository and save menus.
			SetMapperControlState(null, new object[] {});
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
		}

		#endregion Constructors 

		#region Properties 
		private bool DescriptorRepositoryIsEdited 
		{
			get
			{
				// False while no repository is loaded, so the Save menu and the title's asterisk
				// stay off.
				return _descriptorRepository != null && _descriptorRepository.IsEdited;
			}
		}

		private DockingManager DockingManager
		{
			get 
			{
				return this.dockingManager;
			}
		}
        
		private DescriptorRepositoryTreeView DescriptorRepositoryTreeView
		{
			get;
			set;
		}

		#endregion Properties

		#region Helper methods

		private void viewOutputMenuItem_Click(object sender, EventArgs e)
		{
			OpenMessagePanel();
		}

		private void OpenMessagePanel()
		{
			// The text box is created once and reused, so its text survives the panel being closed
			// and reopened.
			if (_messageBox == null)
			{
				_messageBox = new TextBox();
				_messageBox.Multiline = true;
				_messageBox.Enabled = true;				
				_messageBox.ReadOnly = true;
			}

			// Adds the Output content again when it was never added, has been removed from the
			// manager, or is hidden.
			if (messageBoxContent == null || 
				!dockingManager.Contents.Contains(messageBoxContent) ||
				!messageBoxContent.Visible) 
			{
				messageBoxContent = 
					dockingManager.Contents.Add(_messageBox, "Output");
				dockingManager.AddContentWithState(messageBoxContent, State.DockBottom);
			}

			dockingManager.BringAutoHideIntoView(messageBoxContent);
		}

		private static string GetOutputMessage(List<string> messages)
		{
			Contract.Assert.Precondition(!ValidationUtil.IsEmpty(messages), 
				"A meaningful message is required to give the end-user feedback.");

			StringBuilder messageBuffer = new StringBuilder();
			// Each message ends in CRLF, so ["a", "b"] becomes "a\r\nb\r\n", with the trailing
			// line break included.
			foreach (string message in messages)
			{
				messageBuffer.Append(message).Append("\r\n");
			}

			return messageBuffer.ToString();
		}

		#endregion Helper methods

		#region Overridden methods

		protected override void Dispose(bool disposing) 
		{
			if (disposing) 
			{
				if (_components != null) 
				{
					_components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion Overridden methods

		#region Windows Form Designer generated code

		private void InitializeComponent() 
		{			
			this._mainMenu = new System.Windows.Forms.MainMenu();
			this._fileMenu = new MenuItem();
			this._fileNewMenuItem = new MenuItem();
			this._fileOpenMenuItem = new MenuItem();
			this._fileSaveMenuItem = new MenuItem();
			this._fileSaveAsMenuItem = new MenuItem();
			this._fileSaveCopyAsMenuItem = new MenuItem();
			this._fileSeparatorMenuItem = new System.Windows.Forms.MenuItem();
			this._fileExitMenuItem = new MenuItem();
			this.viewMenu = new System.Windows.Forms.MenuItem();
			this.viewOutputMenuItem = new System.Windows.Forms.MenuItem();			
			this._repositoryMenu = new MenuItem();
			this._setRelationshipDescriptorIdsMenuItem = new MenuItem();
			this._helpMenu = new MenuItem();
			this._helpAboutMenuItem = new MenuItem();			
			this._saveFileDialog = new SaveFileDialog();
			this._openFileDialog = new OpenFileDialog();
			this._validateMenuItem = new System.Windows.Forms.MenuItem();
			this._mainMenu.MenuItems.AddRange(new MenuItem [] {this._fileMenu, this.viewMenu, this._repositoryMenu, this._helpMenu});
			this._fileMenu.Index = 0;
			this._fileMenu.MenuItems.AddRange(new MenuItem [] {this._fileNewMenuItem, 
																  this._fileOpenMenuItem, 
																  this._fileSaveMenuItem, 
																  this._fileSaveAsMenuItem, 
																  this._fileSaveCopyAsMenuItem, 																  
																  this._fileSeparatorMenuItem,
																  this._fileExitMenuItem});
			this._fileMenu.MergeType = MenuMerge.MergeItems;
			this._fileMenu.Text = "&File";
			this._fileNewMenuItem.Index = 0;			
			this._fileNewMenuItem.Shortcut = Shortcut.CtrlN;
			this._fileNewMenuItem.Text = "&New";
			this._fileNewMenuItem.Click += new System.EventHandler(this.fileNewMenuItem_Click);
			this._fileOpenMenuItem.Index = 1;			
			this._fileOpenMenuItem.Shortcut = Shortcut.CtrlO;
			this._fileOpenMenuItem.Text = "&Open...";
			this._fileOpenMenuItem.Click += new System.EventHandler(this.fileOpenMenuItem_Click);

			this._fileSaveMenuItem.Index = 2;
			this._fileSaveMenuItem.MergeOrder = 1;
			this._fileSaveMenuItem.Shortcut = Shortcut.CtrlS;
			this._fileSaveMenuItem.Text = "&Save";
			this._fileSaveMenuItem.Click += new System.EventHandler(this.fileSaveMenuItem_Click);

			this._fileSaveAsMenuItem.Index = 3;
			this._fileSaveAsMenuItem.MergeOrder = 1;			
			this._fileSaveAsMenuItem.Text = "Save &As...";
			this._fileSaveAsMenuItem.Click += new System.EventHandler(this.fileSaveAsMenuItem_Click);
			this._fileSaveCopyAsMenuItem.Index = 4;			
			this._fileSaveCopyAsMenuItem.Text = "Sa&ve Copy As...";
			this._fileSaveCopyAsMenuItem.Click += new System.EventHandler(this.fileSaveCopyAsMenuItem_Click);			
			this._fileSeparatorMenuItem.Index = 5;
			this._fileSeparatorMenuItem.Text = "-";
			this._fileExitMenuItem.Index = 6;
			this._fileExitMenuItem.Text = "E&xit";
			this._fileExitMenuItem.Click += new System.EventHandler(this.fileExitMenuItem_Click);
			this.viewMenu.Index = 1;
			this.viewMenu.MenuItems.AddRange(new MenuItem[] {this.viewOutputMenuItem});
			this.viewMenu.Text = "View";
			this.viewOutputMenuItem.Index = 0;						
			this.viewOutputMenuItem.Text = "Output";
			this.viewOutputMenuItem.Click += new System.EventHandler(this.viewOutputMenuItem_Click);			

			this._repositoryMenu.Index = 2;
			this._repositoryMenu.MenuItems.AddRange(new MenuItem [] {this._setRelationshipDescriptorIdsMenuItem, this._validateMenuItem});
			this._repositoryMenu.Text = "&Repository";							

			this._setRelationshipDescriptorIdsMenuItem.Index = 0;
			this._setRelationshipDescriptorIdsMenuItem.Text = "Set RelationshipDescriptor Ids";
			this._setRelationshipDescriptorIdsMenuItem.Click += new System.EventHandler(this.setRelationshipDescriptorIdsMenuItem_Click);
			this._helpMenu.Index = 3;
			this._helpMenu.MenuItems.AddRange(new MenuItem [] {this._helpAboutMenuItem});
			this._helpMenu.Text = "&Help";
			this._helpAboutMenuItem.Index = 0;
			this._helpAboutMenuItem.Text = "&About...";
			this._helpAboutMenuItem.Click += new System.EventHandler(this.helpAboutMenuItem_Click);
			this._saveFileDialog.DefaultExt = "xml";
			this._saveFileDialog.Filter = "Repository files|*.xml|All files|*.*";
			this._openFileDialog.DefaultExt = "xml";
			this._openFileDialog.Filter = "Repository files|*.xml|All files|*.*";
			// 
			// _validateMenuItem
			// 
			this._validateMenuItem.Index = 1;
			this._validateMenuItem.Text = "Validate";
			this._validateMenuItem.Click += new System.EventHandler(this.validateMenuItem_Click);
			// 
			// MapperForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
			this.ClientSize = new System.Drawing.Size(792, 545);
			this.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.Menu = this._mainMenu;
			this.Name = "MapperForm";
			this.Text = "Mapper";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MapperForm_Closing);
		}

		private void InitializeDescriptorRepositoryTreeView() 
		{
			this.DescriptorRepositoryTreeView = new DescriptorRepositoryTreeView();
			
			// Added to Controls and then made the docking manager's inner control, which takes the
			// space the docked content leaves.
			this.Controls.Add(this.DescriptorRepositoryTreeView);			
			DockingManager.InnerControl = this.DescriptorRepositoryTreeView;
		}

		private void InitializeStatusBar() 
		{
			this._statusBar = new StatusBar();
			this._statusBar.Dock = DockStyle.Bottom;
			this._statusBar.ShowPanels = true;

			StatusBarPanel panel = new StatusBarPanel();
			// Spring sizing lets the single panel take the full width of the bar.
			panel.AutoSize = StatusBarPanelAutoSize.Spring;
		
			this._statusBar.Panels.Add(panel);			
			this.Controls.Add(this._statusBar);
			DockingManager.OuterControl = _statusBar;
		} 
	
		#endregion

		#region Event handlers

		#region File menu handlers

		private void fileOpenMenuItem_Click(object sender, EventArgs e)
		{			
			OpenDescriptorRepository(null);
		}

		public bool OpenDescriptorRepository(string pathToRepositoryFile)
		{
			bool openSucceeded = false;
			// When no path is given, the user is asked before the current repository is closed;
			// a cancelled dialog leaves the path null, so nothing is closed or loaded.
			if (ValidationUtil.IsNullOrEmpty(pathToRepositoryFile))
			{
				DialogResult openFileDialogResult = _openFileDialog.ShowDialog(this);
				if (openFileDialogResult == DialogResult.OK)
				{
					pathToRepositoryFile = _openFileDialog.FileName;
				}
			}

			// The current repository is closed, possibly after a save prompt, before loading; if
			// that close is cancelled, nothing is loaded and false is returned.
			if (pathToRepositoryFile != null && CloseDescriptorRepository())
			{
				try
				{
					// If loading throws, the old repository is already closed and
					// _descriptorRepository stays null, so the form is left in its empty state.
					_descriptorRepository = DescriptorRepository.LoadFromFileSystem(pathToRepositoryFile, false, false);

					SetMapperControlState("Opened repository file at {0}", pathToRepositoryFile);
					openSucceeded = true;
				}
				catch (Exception caughtException)
				{
					MessageBox.Show(this, 
						"Can't open file: " + pathToRepositoryFile + "\r\n" + caughtException.Message, Application.ProductName);
					openSucceeded = false;
				}
			}

			return openSucceeded;
		}

		private void fileNewMenuItem_Click(object sender, EventArgs e) 
		{			
			CreateDescriptorRepository();
		}

		private bool CreateDescriptorRepository() 
		{
			bool creationSucceeded = false;	

			if (CloseDescriptorRepository()) 
			{	
				_descriptorRepository = new DescriptorRepository();								
				creationSucceeded = true;
				SetMapperControlState("Created repository.");
			}

			return creationSucceeded;
		}

		private bool CloseDescriptorRepository()
		{
			bool closeSucceeded = true;

			// An unedited or absent repository closes without asking.
			if (DescriptorRepositoryIsEdited) 
			{
				DialogResult saveRepositoryDialogResult = MessageBox.Show(this, 
					"Save changes?", Application.ProductName, MessageBoxButtons.YesNoCancel);

				switch (saveRepositoryDialogResult) 
				{
					case DialogResult.Yes:							
						// Yes closes only when the save succeeds; a cancelled save dialog or a
						// failed write keeps the repository open.
						closeSucceeded = SaveDescriptorRepository(SaveType.Save);							
						break;

					case DialogResult.No:								
						closeSucceeded = true;
						break;

					case DialogResult.Cancel:								
						closeSucceeded = false;
						break;

					default:	
						break;
				}
			}

			if (closeSucceeded == true)
			{
				_descriptorRepository = null;
				// Refreshes the UI to the empty state and clears the Output text.
				SetMapperControlState(null);
			}
			
			return closeSucceeded;
		}

		private void fileSaveMenuItem_Click(object sender, EventArgs e)
		{
			SaveDescriptorRepository(SaveType.Save);
		}

		private void fileSaveAsMenuItem_Click(object sender, EventArgs e)
		{			
			SaveDescriptorRepository(SaveType.SaveAs);
		}

		private void fileSaveCopyAsMenuItem_Click(object sender, EventArgs e)
		{			
			SaveDescriptorRepository(SaveType.SaveCopyAs);
		}

		private bool SaveDescriptorRepository(SaveType saveType) 
		{
			Contract.Assert.NotNullPrecondition(_descriptorRepository, "_descriptorRepository");

			bool saveSucceeded = false;

			// A null path means the user cancelled the save dialog, and the save reports false.
			string pathToOutputFile = GetPathToOutputFile(saveType);
			if (pathToOutputFile != null) 
			{
				try 
				{
					switch (saveType)
					{
						case (SaveType.SaveCopyAs):
							_descriptorRepository.WriteCopyToFile(pathToOutputFile);
							SetMapperControlState("Saved a copy of repository to {0}.", pathToOutputFile);
							break;
						default:
							// Save and SaveAs both write through WriteToFile; only SaveCopyAs uses
							// WriteCopyToFile.
							_descriptorRepository.WriteToFile(pathToOutputFile);
							SetMapperControlState("Saved repository to {0}.", pathToOutputFile);
							break;
					}

					saveSucceeded = true;
				}
				catch (Exception caughtException) 
				{
					MessageBox.Show(this, 
						String.Format("Can't save file: {0} \r\n {1}", pathToOutputFile, 
						new DomainObjectsException(caughtException).DomainObjectsMessage), Application.ProductName);
				}
			}

			return saveSucceeded;
		}

		private string GetPathToOutputFile(SaveType saveType) 
		{
			string pathToOutputFile = null;

			// Example: Save on a repository that has never been written has an empty
			// CurrentFilePath, so it still shows the dialog, as SaveAs does.
			if (saveType == SaveType.SaveAs || 
				saveType == SaveType.SaveCopyAs ||
				ValidationUtil.IsNullOrEmpty(_descriptorRepository.CurrentFilePath)) 
			{
				// Seeds the dialog with the repository's current directory and file name.
				_saveFileDialog.InitialDirectory = _descriptorRepository.GetDirectoryName();
				_saveFileDialog.FileName = _descriptorRepository.GetFileName();

				DialogResult saveFileDialogResult = _saveFileDialog.ShowDialog(this);
				if (saveFileDialogResult == DialogResult.OK) 
				{
					pathToOutputFile = _saveFileDialog.FileName;
				}
			}
			else 
			{
				pathToOutputFile = _descriptorRepository.CurrentFilePath;
			}
            
			return pathToOutputFile;
		}

		private void MapperForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// A false result (user cancelled, or the save failed) cancels closing the form.
			bool closeSucceeded = CloseDescriptorRepository();
			if (!closeSucceeded)
			{
				e.Cancel = true;
			}
		}

		private void SetMapperControlState(string panelMessage, params object[] formatArgs)
		{
			// With product name Mapper and file repo.xml holding unsaved edits, the title reads
			// "Mapper - [repo.xml*]"; with no repository the brackets are empty.
			this.Text = string.Format("{0} - [{1}{2}]", Application.ProductName,
				_descriptorRepository == null ? string.Empty : _descriptorRepository.GetFileName(), 
				DescriptorRepositoryIsEdited ? "*" : "");

			_repositoryMenu.Enabled = _descriptorRepository != null;
			_fileSaveAsMenuItem.Enabled = _descriptorRepository != null;
			_fileSaveCopyAsMenuItem.Enabled = _descriptorRepository != null;
			// Save is enabled only while there are unsaved edits; SaveAs, SaveCopyAs and the
			// repository menu need only a loaded repository.
			_fileSaveMenuItem.Enabled = DescriptorRepositoryIsEdited;

			if (!ValidationUtil.IsNullOrEmpty(panelMessage))
			{
				// The message is a format string, so literal braces in panelMessage must be
				// doubled; pass text that may hold braces as an argument to "{0}".
				_messageBox.Text = string.Format(panelMessage, formatArgs);
			}
			else
			{
				_messageBox.Text = null;
			}

			// The tree is rebuilt in full on every state change, including after each save.
			this.DescriptorRepositoryTreeView.UpdateView(_descriptorRepository);
		}

		private void fileExitMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		#endregion File menu handlers 

		#region Help menu handlers 

		private void helpAboutMenuItem_Click(object sender, EventArgs e)
		{
			MessageBox.Show("Mapper by Jane Doe, et. al., Copyright 2005\r\n", "About Mapper");
		}

		#endregion Help menu handlers 

		#region Repository menu handlers 

		private void setRelationshipDescriptorIdsMenuItem_Click(object sender, EventArgs e)
		{
			try 
			{
				// The repository menu is disabled while no repository is loaded, so this handler
				// normally runs with one.
				Contract.Assert.NotNullPrecondition(_descriptorRepository, "_descriptorRepository");

				List<string> messages = _descriptorRepository.InsertRelationshipDescriptorIds();

				// The joined messages go in as the argument to "{0}", so any braces in them are
				// shown literally.
				SetMapperControlState("{0}", GetOutputMessage(messages));
			}
			catch (Exception caughtException)
			{
				MessageBox.Show(this, 
					String.Format("Could not set the RelationshipDescriptor Ids: \r\n {0}", 
					new DomainObjectsException(caughtException).DomainObjectsMessage), 
					Application.ProductName);
			}
		}

		private void validateMenuItem_Click(object sender, EventArgs e)
		{
			try 
			{
				Contract.Assert.NotNullPrecondition(_descriptorRepository, "_descriptorRepository");
                
				List<string> messages = _descriptorRepository.ValidateAgainstSchema();

				SetMapperControlState("{0}", GetOutputMessage(messages));
			}
			catch (Exception caughtException)
			{
				MessageBox.Show(this, 
					String.Format("Could not validate the repository: \r\n {0}", 
					new DomainObjectsException(caughtException).DomainObjectsMessage), 
					Application.ProductName);
			}
		}

		#endregion Repository menu handlers

		#endregion Event handlers
	}
}
