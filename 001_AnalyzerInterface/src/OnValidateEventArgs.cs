/*
 * Carries the validated spread; ShowConfirmation starts true and Cancel false, until a handler
 * sets them.
 */
using System;

namespace AnalyzerInterface
{
	public class OnValidateEventArgs : EventArgs {
		public OnValidateEventArgs() { ShowConfirmation = true; }

		public ISpreadInfo SpreadInfo { get; set; }
		public bool ShowConfirmation { get; set; }
		public bool Cancel { get; set; }
	}
}
