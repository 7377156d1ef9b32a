// Stand-in for the Crownwood.Magic docking library: only the members Mapper calls.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Crownwood.Magic.Docking
{
	/// <summary>
	/// The contents a docking manager knows of, shown or closed.
	/// </summary>
	public class ContentCollection
	{
		private readonly List<Content> _contents = new List<Content>();

		/// <summary>
		/// Wraps the control in a new content with the title; it shows once it is docked.
		/// </summary>
		public Content Add(Control control, string title)
		{
			Content content = new Content(control, title);
			_contents.Add(content);
			return content;
		}

		public bool Contains(Content content)
		{
			return _contents.Contains(content);
		}
	}
}
