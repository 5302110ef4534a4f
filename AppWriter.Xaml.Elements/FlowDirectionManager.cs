using System.Windows;

namespace AppWriter.Xaml.Elements
{
	/// <summary>
	/// The flow direction of the user interface, set from the user's culture.
	/// </summary>
	public static class FlowDirectionManager
	{
		public static FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;
	}
}
