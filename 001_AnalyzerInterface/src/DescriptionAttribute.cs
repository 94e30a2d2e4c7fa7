using System;
using System.ComponentModel;

namespace AnalyzerInterface
{
	/// <summary>
	/// This class provides a useful mechanism for attaching textual descriptions to various
	/// portions of source code.
	/// </summary>
	public class DescriptionAttribute : System.Attribute
	{
		public string Text;
	
		/// <summary>
		/// This type shadows System.ComponentModel.DescriptionAttribute inside this namespace, so
		/// enum members here get this one.
		/// </summary>
		public DescriptionAttribute(string text) 
		{
			Text = text;
		}
	}
}
