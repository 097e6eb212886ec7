using System.Xml;
using System.Xml.XPath;

namespace Adobe.Flash.Container.Utils
{
	#region Enums

	/// <summary>
	/// Options for the XmlDiff instance.
	/// </summary>
	public enum XmlDiffOptions
	{
		/// <summary>
		/// Default settings. Everything is taken into account when comparing.
		/// </summary>
		None = 0,

		/// <summary>
		/// If set, elements are compared without taking order, which is respected usually, into account.
		/// </summary>
		IgnoreChildOrder = 1,

		/// <summary>
		/// If set, comments are not taken into account when comparing.
		/// </summary>
		IgnoreComments = 2,

		/// <summary>
		/// If set, Processing Instructions are not taken into account when comparing.
		/// </summary>
		IgnorePI = 4,
		
		/// <summary>
		/// If set, irrelevant whitespace are not taken into account when comparing.
		/// </summary>
		IgnoreWhitespace = 8,

		/// <summary>
		/// If set, Namespaces are normalized [xmlns="xxx" is the same as xmlns:ns="xxx"].
		/// Enabling this option disables namespace fidelity.
		/// </summary>
		IgnoreNamespaces = 16,

		/// <summary>
		/// If set, prefixes are treated same as namespaces. 
		/// Not applicable in the absence of IgnoreNamespaces.
		/// No significance in most cases.
		/// </summary>
		IgnorePrefixes = 32,
        
		/// <summary>
		/// If set does not consider XmlDeclaration when diffing.
		/// Set this only if you are pasing entire docs.
		/// </summary>
		IgnoreXmlDecl = 64,

		/// <summary>
		/// If set does not consider DTD when diffing.
		/// Set this only if you are pasing entire docs.
		/// </summary>
		IgnoreDtd = 128
	}

	#endregion
}
