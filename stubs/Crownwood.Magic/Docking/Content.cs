// Stand-in for the Crownwood.Magic docking library: only the members Mapper calls.
using System;
using System.Windows.Forms;

namespace Crownwood.Magic.Docking
{
	/// <summary>
	/// A control shown in a docked pane under a title bar with a close button; closing the pane
	/// hides the content for good, so it must be added again to show once more.
	/// </summary>
	public class Content
	{
		private readonly Panel _pane;

		internal Content(Control control, string title)
		{
			_pane = new Panel();
			_pane.Height = 150;

			Panel titleBar = new Panel();
			titleBar.Height = 20;
			titleBar.Dock = DockStyle.Top;

			Label titleLabel = new Label();
			titleLabel.Text = title;
			titleLabel.Dock = DockStyle.Fill;
			titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			Button closeButton = new Button();
			closeButton.Text = "X";
			closeButton.Width = 20;
			closeButton.Dock = DockStyle.Right;
			closeButton.Click += new EventHandler(closeButton_Click);

			// Windows Forms docks the last added control first, so the filling one comes first.
			titleBar.Controls.Add(titleLabel);
			titleBar.Controls.Add(closeButton);

			control.Dock = DockStyle.Fill;
			_pane.Controls.Add(control);
			_pane.Controls.Add(titleBar);
		}

		/// <summary>
		/// True from docking until the user closes the pane.
		/// </summary>
		public bool Visible { get; private set; }

		internal Panel Pane
		{
			get
			{
				return _pane;
			}
		}

		internal void Dock(DockStyle dockStyle)
		{
			_pane.Dock = dockStyle;
			Visible = true;
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			Visible = false;
			_pane.Parent.Controls.Remove(_pane);
		}
	}
}
