/*
 * Helpers for finding and converting a guides packet inside an XML document. GetGuidesElement
 * finds the packet root. GetGuideList then searches for GuidedActivity elements under the ga
 * prefix that GetNSManager supplies. GetXliffStringList and GetCustomSWCList read children of
 * those elements. UnzipGuidePacket and ZipGuidePacket are inverses that switch an element's inner
 * XML between plain markup and gzip-compressed Base64 text, so a compressed packet holds no guide
 * elements until it is unzipped.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text;

namespace Adobe.Flash.Container.Utils
{
	internal class GuideUtils
	{
		public GuideUtils()
		{
		}

		/// <summary>
		/// The search tries the document element first, then an unqualified guides element
		/// anywhere, then one in the namespace bound to fg. The element it finds loses its
		/// xmlns:xdp attribute, which changes the caller's document.
		/// </summary>
		public static XmlElement GetGuidesElement(XmlDocument doc)
		{
			if (doc == null)
				return null;

			XmlElement guideElement = null;

			if (doc.DocumentElement.LocalName.Equals("guides"))
			{
				guideElement = doc.DocumentElement;
			}
			else
			{
				guideElement = (XmlElement)doc.SelectSingleNode("//guides");
				if (guideElement == null)
				{
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
					nsmgr.AddNamespace("fg", "http://ns.adobe.com/form-guides/1.0/");
					guideElement = (XmlElement)doc.SelectSingleNode("//fg:guides", nsmgr);
				}
			}

			if (guideElement != null)
				guideElement.RemoveAttribute("xmlns:xdp");
			return guideElement;
		}

		/// <summary>
		/// Returns the position of the first element whose name attribute equals name. It returns
		/// -1 for a null or empty list or when nothing matches. A null name takes on the first
		/// element's name, so it then returns 0 for any non-empty list.
		/// </summary>
		public static int GetGuideIndex(XmlNodeList list, string name)
		{
			if (list != null && list.Count > 0)
			{
				for (int i = 0; i < list.Count; i++)
				{
					XmlElement guideElement = (XmlElement)list.Item(i);
					string thisName = guideElement.GetAttribute("name");
					if (name == null)
					{
						name = thisName;
					}
					if (thisName.Equals(name))
						return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Replaces Base64-encoded gzip content with the UTF-8 markup it decodes to. On any
		/// failure, such as content that is already plain XML, the exception is swallowed and only
		/// debug messages are written.
		/// </summary>
		public static void UnzipGuidePacket(XmlElement guideRoot)
		{
			if (guideRoot != null)
			{
				try
				{
					byte[] data = ZipUtils.GUnzip(Convert.FromBase64String(guideRoot.InnerXml));
					UTF8Encoding encoding = new UTF8Encoding();
					guideRoot.InnerXml = encoding.GetString(data);
				}
				catch (Exception e)
				{
					GuideTool.writeDebug("Guide contents not Base64 decoded");
					GuideTool.writeDebug(e.Message);
				}
			}
		}

		/// <summary>
		/// Encodes the inner markup as UTF-8, gzips it and stores the Base64 text as the element's
		/// content, the reverse of UnzipGuidePacket. A null element throws.
		/// </summary>
		public static void ZipGuidePacket(XmlElement guideRoot)
		{
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			byte[] data = encoding.GetBytes(guideRoot.InnerXml);
			guideRoot.InnerXml = Convert.ToBase64String(ZipUtils.GZip(data));
		}

		public static XmlNamespaceManager GetNSManager(XmlDocument doc)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			// The ga prefix is bound to this literal URI, so queries match only elements declared
			// in exactly that namespace.
			nsmgr.AddNamespace("ga", "ga.model.*");
			return nsmgr;
		}

		public static XmlNodeList GetGuideList(XmlDocument doc)
		{
			XmlNamespaceManager nsmgr = GuideUtils.GetNSManager(doc);
			XmlElement root = GuideUtils.GetGuidesElement(doc);
			if (root != null)
			{
				// The leading // searches from the document root, not just below root, so root
				// only decides whether any search runs at all.
				return root.SelectNodes("//ga:GuidedActivity", nsmgr);
			}
			else
			{
				return null;
			}

		}

		public static ArrayList GetXliffStringList(XmlDocument doc)
		{
			ArrayList list = new ArrayList();
			XmlNamespaceManager nsmgr = GuideUtils.GetNSManager(doc);
			XmlNodeList guideList = GuideUtils.GetGuideList(doc);
			if (guideList != null && guideList.Count > 0)
			{
				for (int i = 0; i < guideList.Count; i++)
				{
					XmlElement guide = (XmlElement)guideList.Item(i);
					// Only direct xliffStrings children of each guide are read, and non-element
					// children such as text and comments are skipped.
					XmlNode xliffStringsNode = guide.SelectSingleNode("ga:xliffStrings", nsmgr);
					if (xliffStringsNode != null)
					{
						foreach (XmlNode xliffStringNode in xliffStringsNode.ChildNodes)
						{
							if (xliffStringNode.NodeType == XmlNodeType.Element)
								list.Add(xliffStringNode);
						}
					}
				}
			}
			return list;
		}

		public static XmlNodeList GetCustomSWCList(XmlElement guide)
		{
			XmlNamespaceManager nsmgr = GuideUtils.GetNSManager(guide.OwnerDocument);
			return guide.SelectNodes("ga:customSWCs/ga:CustomSWC", nsmgr);
		}
	}
}
