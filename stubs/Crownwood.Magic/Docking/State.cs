// Stand-in for the Crownwood.Magic docking library: only the members Mapper calls.
namespace Crownwood.Magic.Docking
{
	/// <summary>
	/// Where a content is docked.
	/// </summary>
	public enum State
	{
		DockBottom
	}
}
