/*
 * Keeps the XLIFF 1.1 block of an XDP document in step with a list of string entries. The
 * constructor reuses the first xliff element found anywhere in the document, or else appends a new
 * xliff/file/body skeleton to the root. Update rewrites one group per entry, keyed by trans-unit
 * id, and then removes generated groups that were not listed.
 */
namespace Adobe.Flash.Container.Utils {
	using System;
	using System.Collections;
	using System.Xml;
	
	class XliffWriter {
		private const string NS_XLIFF		= "urn:oasis:names:tc:xliff:document:1.1";
		private const string NS_XFLEXHTML	= "http://ns.adobe.com/x-flexhtml";
		
		private XmlNamespaceManager m_xmlnsManager;
		private XmlDocument			mXDP;
		private XmlElement			mXliffNode;
		
		public XliffWriter(XmlDocument xdp) {
			mXDP	= xdp;
			m_xmlnsManager = new XmlNamespaceManager(mXDP.NameTable);
			
    		m_xmlnsManager.AddNamespace("xliff", NS_XLIFF);

			mXliffNode = (XmlElement)mXDP.SelectSingleNode("//xliff:xliff", m_xmlnsManager);
			
			if(mXliffNode == null) {
				// Create the xliff node and all the required stuffs
				mXliffNode = mXDP.CreateElement("xliff", NS_XLIFF);
                mXliffNode.SetAttribute("version", "1.1");
                mXDP.DocumentElement.AppendChild(mXliffNode);
				
                XmlElement file = mXDP.CreateElement("file", NS_XLIFF);
				file.SetAttribute("source-language", "en");
                mXliffNode.AppendChild(file);
				
				XmlElement body = mXDP.CreateElement("body", NS_XLIFF);
                file.AppendChild(body);
			} 
		}
		
		public XmlElement XliffRoot {
			get { return mXliffNode; }
		}
		
		public void Update(ArrayList xliffstrings) {
			// A "//" query searches the whole document, not just below the xliff node, so the
			// first body in document order is used.
			XmlNode bodyNode = mXliffNode.SelectSingleNode("//xliff:body", m_xmlnsManager);
			
			if(bodyNode == null) {
				return;
			}

			XmlNodeList	groups = bodyNode.SelectNodes("xliff:group", m_xmlnsManager);
			ArrayList	usedArray = new ArrayList();
			
			if(xliffstrings != null) {
				for(int i = 0; i < xliffstrings.Count; i++) {
					// Each item is an element carrying id, text, restype and datatype attributes.
					// GetAttribute returns an empty string for any that are absent.
					XmlElement	curElement = (XmlElement)xliffstrings[i];
					string		curElementId = curElement.GetAttribute("id");
					string		curElementText = curElement.GetAttribute("text");
					string		curElementRestype = curElement.GetAttribute("restype");
					string		curElementDatatype = curElement.GetAttribute("datatype");
					
					XmlElement	groupElement = null;
					XmlElement	transUnit = null;
					
					// Iterate all the existing groups and find the one with the matching id
					foreach(XmlNode curGroup in groups) {
						transUnit = (XmlElement)curGroup.SelectSingleNode("xliff:trans-unit", m_xmlnsManager);
							
						if((transUnit != null) && (transUnit.GetAttribute("id").Equals(curElementId))) {
							groupElement = (XmlElement)curGroup;
							break;
						}
					}
					
					if(groupElement == null) {
						groupElement = mXDP.CreateElement("group", NS_XLIFF);
						bodyNode.AppendChild(groupElement);
					}
					
					usedArray.Add(groupElement);
					// RemoveAll clears the group's attributes and children, and the group is then
					// rebuilt from the entry.
					groupElement.RemoveAll();
					
					transUnit = mXDP.CreateElement("trans-unit", NS_XLIFF);
					transUnit.SetAttribute("id", curElementId);
					
					if((curElementDatatype != null) && (curElementDatatype.Length > 0)) {
						transUnit.SetAttribute("datatype", curElementDatatype);
					}
					
					transUnit.SetAttribute("restype", curElementRestype);
					groupElement.AppendChild(transUnit);
					
					XmlElement source = mXDP.CreateElement("source", NS_XLIFF);
					// The text is parsed as XML markup. Malformed markup throws, and the exception
					// leaves Update.
					source.InnerXml = curElementText;
					
					if(source.HasChildNodes) {
						// Only the first child element gets an xmlns attribute with the x-flexhtml
						// namespace.
						foreach(XmlNode aNode in source.ChildNodes) {
							if(aNode.NodeType == XmlNodeType.Element) {
								((XmlElement)aNode).SetAttribute("xmlns", NS_XFLEXHTML);
								break;
							}
						}
					}

					transUnit.AppendChild(source);
					
					// An entry whose source has only whitespace text is dropped from the body,
					// even though it was already recorded as used.
					if(source.InnerText.Trim().Length == 0) {
						bodyNode.RemoveChild(groupElement);
					}
				}
			}				
			
			// Iterate the existing group nodes to clean up unused ones
			groups = bodyNode.SelectNodes("xliff:group", m_xmlnsManager);
			
			// A group is removed only when its trans-unit id starts with "guid_" and it was not
			// touched in this call. Groups with other ids are kept.
			foreach(XmlNode curGroup in groups) {
				XmlElement	transUnit = (XmlElement)curGroup.SelectSingleNode("xliff:trans-unit", m_xmlnsManager);
				
				if((transUnit != null) && (transUnit.GetAttribute("id").StartsWith("guid_")) &&
					(!usedArray.Contains(curGroup))) {
					bodyNode.RemoveChild(curGroup);
				}
			}
		}
	}
}
