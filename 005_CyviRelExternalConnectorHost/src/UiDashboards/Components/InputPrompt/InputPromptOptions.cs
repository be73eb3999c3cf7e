using System.Collections.Generic;
using System.Drawing;
using CyviRel.VAF.Configuration.JsonAdaptation;

namespace CyviRel.ExternalConnectorHost.UiDashboards.Components.InputPrompt
{
	/// <summary>
	/// What the input prompt page (UIDashboards/InputPrompt.html) shows: a titled dialog of the
	/// given size with a message, one input and its buttons. The page reads these as JSON.
	/// </summary>
	public class InputPromptOptions
	{
		public string Title { get; set; }

		/// <summary>
		/// The dialog's width and height in pixels.
		/// </summary>
		public Size Dimensions { get; set; }

		public bool Resizable { get; set; }

		public string Message { get; set; }

		public Input Input { get; set; }

		public List<Button> Buttons { get; set; } = new List<Button>();

		/// <summary>
		/// The button that Enter presses.
		/// </summary>
		public string DefaultButtonId { get; set; }
	}

	/// <summary>
	/// The prompt's input: its value goes to the button's extension method under its name.
	/// </summary>
	public class Input
	{
		public string Name { get; set; }

		public string Placeholder { get; set; }

		/// <summary>
		/// True to hide what is typed.
		/// </summary>
		public bool Password { get; set; }

		/// <summary>
		/// True to focus the input when the prompt opens.
		/// </summary>
		public bool Focus { get; set; }
	}

	/// <summary>
	/// A button of the prompt; one without an extension method only closes it.
	/// </summary>
	public class Button
	{
		public string Id { get; set; }

		public string Label { get; set; }

		public MethodSourceDefinition ExtensionMethod { get; set; }
	}
}
