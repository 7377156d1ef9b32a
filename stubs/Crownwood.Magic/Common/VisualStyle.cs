// Stand-in for the Crownwood.Magic docking library: only the members Mapper calls.
namespace Crownwood.Magic.Common
{
	/// <summary>
	/// The look a docking manager draws with; this stand-in draws every style the same way.
	/// </summary>
	public enum VisualStyle
	{
		IDE
	}
}
