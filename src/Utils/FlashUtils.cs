/*
 * Builds and reads the small XML messages exchanged with an embedded player, and adds a path to
 * the player's trust file. Requests take the form invoke name=… returntype="xml" with an arguments
 * child. createXMLResponse and addProperty build typed values, and getMethodName and getArguments
 * read an incoming invoke string back. The constants name the callback methods on each side. Each
 * builder makes its own XmlDocument, so elements returned by separate calls belong to separate
 * documents.
 */
namespace Adobe.Flash.Container.Utils {
	
	using System;
	using System.IO;
	using System.Collections;
	using System.Xml;
	
	public class FlashUtils {
		public FlashUtils() {}

		// FlashPlayer to container/XDP Callbacks
		public static string FUNC_UPDATEPATHS = "updatePaths";
		public static string FUNC_TEMPLATEREADY = "templateReady";
		public static string FUNC_GETXDP = "getXDP";
		public static string FUNC_GETCSS = "getCSS";
		public static string FUNC_ISCSSDIRTY = "isCSSDirty";
		public static string FUNC_SAVEGUIDES = "saveGuides";
		public static string FUNC_GETHELPID = "getHelpId";
		public static string FUNC_EXTERNALDROP = "externalDrop";
		
		// FlashPlayer to GuideTool Callbacks
		public static string FUNC_CLIPBOARDCHANGED = "clipboardChanged";
		public static string FUNC_EXTERNALCHANGE = "externalChange";
		public static string FUNC_CREATEPREVIEWCOMPLETE = "createPreviewComplete";
		public static string FUNC_SHOWPREVIEWCOMPLETE = "showPreviewComplete";
		public static string FUNC_SHOWFILEDIALOGCOMPLETE = "showFileDialogComplete";
		public static string FUNC_IMPORTGUIDECOMPLETE = "importGuideComplete";
		public static string FUNC_SAVECSSCOMPLETE = "saveCSSComplete";
		public static string FUNC_GETFILECOMPLETE = "getFileComplete";
		public static string FUNC_SAVEXDPCOMPLETE = "saveXDPComplete";
		public static string FUNC_CLOSECOMPLETE = "closeComplete";
		public static string FUNC_GETDEPENDENTFILES = "getDepdendentFiles";
		public static string FUNC_EXTERNALPROCESS = "externalProcess";

		/// <summary>
		/// argTypes gives each argument's element name and argValues its text. A missing value
		/// leaves the element empty, and extra values are ignored. For example, ("f", ["string"],
		/// ["x"]) yields invoke name="f" with arguments containing string "x". Null argTypes gives
		/// an empty arguments element.
		/// </summary>
		public static XmlElement createXMLRequest(string methodName, string[] argTypes, string[] argValues) {
			XmlDocument		doc = new XmlDocument();
			XmlElement		invokeElement = doc.CreateElement("invoke");
			doc.AppendChild(invokeElement);
			invokeElement.SetAttribute("name", methodName);
			invokeElement.SetAttribute("returntype", "xml");
			XmlElement		argsElement = doc.CreateElement("arguments");
			invokeElement.AppendChild(argsElement);
			
			if(argTypes != null)
			{
				for(int i = 0; i < argTypes.Length; i++) {
					string		argType		= argTypes[i];
					XmlElement	argTypeElement	= doc.CreateElement(argType);
					if(argValues != null && argValues.Length > i) {
						argTypeElement.InnerText = argValues[i];
					}
					argsElement.AppendChild(argTypeElement);
				}
			}
			
			return invokeElement;
		}
		
		/// <summary>
		/// A null or empty value yields an empty element. The element is the root of a new document
		/// of its own.
		/// </summary>
		public static XmlElement createXMLResponse(string argType, string argValue) {
			XmlDocument		doc = new XmlDocument();
			XmlElement		argTypeElement	= doc.CreateElement(argType);
			if(argValue != null && argValue.Length > 0) {
			argTypeElement.InnerText = argValue;
			}
						doc.AppendChild(argTypeElement);
			
			return argTypeElement;
		}
		
		/// <summary>
		/// Appends a property element with the given id, holding one typed child, to the parent in
		/// the parent's own document. It returns the property element, not the value element.
		/// </summary>
		public static XmlElement addProperty(XmlElement parent, string argType, string argValue, int id) {
			XmlElement		property	= parent.OwnerDocument.CreateElement("property");
			property.SetAttribute("id", Convert.ToString(id));
			parent.AppendChild(property);
			
			XmlElement		argTypeElement	= parent.OwnerDocument.CreateElement(argType);
			argTypeElement.InnerText = argValue;
			property.AppendChild(argTypeElement);
			return property;
		}
		
		public static string getMethodName(string request)
		{
			XmlDocument		doc = new XmlDocument();
			// Malformed XML makes LoadXml throw. A root without a name attribute gives an empty
			// string.
			doc.LoadXml(request);
			XmlElement		invokeElement = doc.DocumentElement;
			return invokeElement.GetAttribute("name");
		}
		
		public static ArrayList getArguments(string request) {
			XmlDocument		doc = new XmlDocument();
			doc.LoadXml(request);
			XmlElement		invokeElement = doc.DocumentElement;
			// The "//property" query finds property elements anywhere in the document, in document
			// order. Each one maps by its first child's name: true and false become booleans,
			// string and number both stay as text (numbers are not parsed), and anything else
			// becomes null.
			XmlNodeList properties	= invokeElement.SelectNodes("//property");
			ArrayList		list	= new ArrayList();
			
			foreach(XmlNode property in properties) {
				XmlNode	propertyType = property.FirstChild;
				
				if(propertyType.LocalName == "true") {
					list.Add(true);
				} else if(propertyType.LocalName == "false") {
					list.Add(false);
				} else if(propertyType.LocalName == "string") {
					list.Add(propertyType.InnerText);
				} else if(propertyType.LocalName == "number") {
					list.Add(propertyType.InnerText);
				} else { // Undefined
					list.Add(null);
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// Makes sure path is listed in guidebuilder.cfg inside the player trust folder under
		/// roaming application data. It creates that folder and removes an older guidedesigner.cfg.
		/// </summary>
		public static void updateSecurityFile(string path) {
			DirectoryInfo		appData		= new DirectoryInfo(System.Environment.GetFolderPath
												(Environment.SpecialFolder.ApplicationData));
			DirectoryInfo		trustDir	= new DirectoryInfo(appData.FullName +
												"\\Macromedia\\Flash Player\\#Security\\FlashPlayerTrust");
			
			trustDir.Create();
			/* cleanup after the older GE plugin */
			FileInfo		trustOldCfg	= new FileInfo(trustDir.FullName + "\\guidedesigner.cfg");
			if(trustOldCfg.Exists) {
				trustOldCfg.Delete();
			}

			FileInfo		trustCfg		= new FileInfo(trustDir.FullName + "\\guidebuilder.cfg");
			if(trustCfg.Exists) {
				// Resetting the attributes clears flags such as read-only, so the open for read
				// and write below can succeed.
				trustCfg.Attributes = FileAttributes.Normal;
			}

			FileStream		stream			= trustCfg.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite);
			bool			addEntry		= true;
			string			lastNonEmptyLine = null;
			StreamReader reader = new StreamReader(stream, true);
			
			while(reader.Peek() >= 0) {
				String	line	= reader.ReadLine();
				// The comparison is exact and case-sensitive on the untrimmed line, so a line that
				// differs only by spaces or case counts as absent.
				if(line.Equals(path)) {
					addEntry = false;
				}
				if(line.Trim().Length > 0) {
					lastNonEmptyLine = line.Trim();
				}
			}
			
			// Closing the reader also closes the stream from trustCfg.Open, which frees the file
			// before AppendText reopens it.
			reader.Close();
			
			if(addEntry) {
				// Append trust entry
				StreamWriter writer = File.AppendText(trustCfg.FullName);
				
				// A newline goes before the new entry only when the file already has text, so
				// entries stay one per line and an empty file gets no blank first line.
				if(lastNonEmptyLine != null && lastNonEmptyLine.Length > 0) {
					writer.WriteLine();
				}
				
				writer.Write(path);
				writer.Flush();
				writer.Close();
			}
		}
	}
}
