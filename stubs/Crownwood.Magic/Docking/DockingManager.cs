// Stand-in for the Crownwood.Magic docking library: only the members Mapper calls. Built on
// Windows Forms' own docking, with no floating, tabbed or auto-hidden panes.
using System.Windows.Forms;
using Crownwood.Magic.Common;

namespace Crownwood.Magic.Docking
{
	/// <summary>
	/// Docks contents on the edges of a form, inside the outer control and around the inner one.
	/// </summary>
	public class DockingManager
	{
		private readonly ContainerControl _container;
		private readonly ContentCollection _contents = new ContentCollection();
		private Control _innerControl;
		private Control _outerControl;

		public DockingManager(ContainerControl container, VisualStyle visualStyle)
		{
			_container = container;
		}

		public ContentCollection Contents
		{
			get
			{
				return _contents;
			}
		}

		/// <summary>
		/// The control that fills what the docked panes leave.
		/// </summary>
		public Control InnerControl
		{
			get
			{
				return _innerControl;
			}
			set
			{
				_innerControl = value;
				ArrangeControls();
			}
		}

		/// <summary>
		/// The control that stays outside every docked pane, such as a status bar.
		/// </summary>
		public Control OuterControl
		{
			get
			{
				return _outerControl;
			}
			set
			{
				_outerControl = value;
				ArrangeControls();
			}
		}

		public void AddContentWithState(Content content, State state)
		{
			content.Dock(DockStyle.Bottom);
			_container.Controls.Add(content.Pane);
			ArrangeControls();
		}

		/// <summary>
		/// No content is ever auto-hidden here, so a docked content is in view already.
		/// </summary>
		public void BringAutoHideIntoView(Content content)
		{
		}

		/// <summary>
		/// Windows Forms docks controls from the back of the z-order to the front: the outer
		/// control goes to the back and the inner one to the front, the panes stay between.
		/// </summary>
		private void ArrangeControls()
		{
			if (_outerControl != null)
			{
				_outerControl.SendToBack();
			}
			if (_innerControl != null)
			{
				_innerControl.BringToFront();
			}
		}
	}
}
