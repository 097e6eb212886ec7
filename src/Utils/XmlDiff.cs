namespace Adobe.Flash.Container.Utils {
	using System;
	using System.Xml;
	/// <summary>
	///    diffs two xml elements
	/// </summary>
	public class XmlDiff {
		public XmlDiff() {
		}
		
		/// <summary>
		/// Deep clones are compared, so the inputs stay untouched.
		/// </summary>
		public bool Compare(XmlElement srcNode, XmlElement compareNode) {
			XmlNode srcClone = srcNode.Clone();
			XmlNode compareClone = compareNode.Clone();
			return (CompareElements((XmlElement)srcClone, (XmlElement)compareClone));
		}

		private bool CompareElements(XmlElement src, XmlElement compare) {
			if (src == compare)
			{
				return true;
			}

			if (src == null && compare != null)
			{
				return false;
			}

			if (src != null && compare == null)
			{
				return false;
			}
			// Only local names are compared, so namespaces are ignored.
			bool retVal = src.LocalName.Equals(compare.LocalName);
			
			if(retVal) {
				retVal = CompareAttributes(src, compare);
			}

			
			if(retVal) {
				// InnerText covers all descendant text at once, so any text difference fails here.
				retVal = src.InnerText.Equals(compare.InnerText);
			}
			
			if(retVal)
			{
				XmlNodeList srcChildNodes = src.ChildNodes;
				XmlNodeList compareChildNodes = compare.ChildNodes;
				// firt let's see if both child node lists have same number of nodes
				if(srcChildNodes.Count != compareChildNodes.Count)
				{
					return false;
				}
				// compare each child. Note that we are only comparing child elements
				// i.e. the ones of NodeType elenment. If all child elements match
				// we should treat the nodes equal. Other child nodes like textnodes/cdata
				// section have already been compared by comparing innertext above
				// An element facing any other kind of node makes the two differ.
				for(int i = 0; i < srcChildNodes.Count; i++)
				{
					XmlNode srcChild = srcChildNodes.Item(i);
					XmlNode compareChild = compareChildNodes.Item(i);

					if(srcChild.NodeType == XmlNodeType.Element && 
						compareChild.NodeType == XmlNodeType.Element) 
					{
						retVal = CompareElements((XmlElement)srcChild, (XmlElement)compareChild);
					}
					else if(srcChild.NodeType == XmlNodeType.Element ||
						compareChild.NodeType == XmlNodeType.Element)
					{
						retVal = false;
					}
					if(retVal == false) break;
				}
			}
			return(retVal);
		} // CompareElements
		
		private bool CompareAttributes(XmlElement src, XmlElement compare)
		{
			if(src == null || compare == null)
			{
				return false;
			}
			XmlAttributeCollection attrs = src.Attributes;
			
			foreach(XmlAttribute attr in attrs)
			{
				// Prefixed namespace declarations are skipped, but a plain xmlns attribute is
				// still compared. GetAttribute returns "" when an attribute is missing, so a
				// missing attribute equals an empty one.
				if(attr.Name.IndexOf("xmlns:") > -1) continue;
				if(false == compare.GetAttribute(attr.Name).Equals(attr.Value))
				{
					return false;
				}
			}
			XmlAttributeCollection compareAttrs = compare.Attributes;
			// compare the other way round as well
			foreach(XmlAttribute attr in compareAttrs)
			{
				if(attr.Name.IndexOf("xmlns:") > -1) continue;

				if(false == src.GetAttribute(attr.Name).Equals(attr.Value))
				{
					return false;
				}
			}
			return true;

		} // CompareAttributes
	}
}
