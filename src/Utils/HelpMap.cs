/*
 * Maps numeric help context IDs to help page file names. Each dialog ID is a fixed number added to
 * a shared offset. getHelpFile fills the lookup table on first use and reads from it after that.
 */
using System.Collections;

namespace Adobe.Flash.Container.Utils 
{
	internal class HelpMap 
	{
		/// <summary>
		/// Each IDD_GB_ constant below is this offset plus a dialog number. The raw key 1 in the
		/// table is not offset.
		/// </summary>
		private const int HELP_ID_OFFSET = 0x20000;
		
		public const int IDD_GB_GUIDE_LAYOUT = HELP_ID_OFFSET + 2616;
		public const int IDD_GB_GUIDE_PROPERTIES = HELP_ID_OFFSET + 2619;
		public const int IDD_GB_PANEL_LAYOUT = HELP_ID_OFFSET + 2698;
		public const int IDD_GB_PANEL_PROPERTIES = HELP_ID_OFFSET + 2699;
		public const int IDD_GB_DISPLAY_PROPS = HELP_ID_OFFSET + 2700;
		public const int IDD_GB_QUESTION_PROPS = HELP_ID_OFFSET + 2701;
		public const int IDD_GB_FIELD_PROPS = HELP_ID_OFFSET + 2702;
		public const int IDD_GB_TEXT_PROPS = HELP_ID_OFFSET + 2703;
		public const int IDD_GB_TEMPLATE_MANAGER = HELP_ID_OFFSET + 2704;
		public const int IDD_GB_STYLE_GUIDE = HELP_ID_OFFSET + 2705;
		public const int IDD_GB_STYLE_PANEL = HELP_ID_OFFSET + 2706;
		public const int IDD_GB_STYLE_FIELD = HELP_ID_OFFSET + 2707;
		public const int IDD_GB_STYLE_BUTTONS = HELP_ID_OFFSET + 2708;
		public const int IDD_GB_STYLE_NAVIGATION = HELP_ID_OFFSET + 2709;
		public const int IDD_GB_PREVIEW = HELP_ID_OFFSET + 2710;

		/// <summary>
		/// Put in front of each page number to form the file name, so IDD_GB_PREVIEW maps to
		/// "Guide_Builder.92.43.html".
		/// </summary>
		private const string HELP_FILE_PREFIX = "Guide_Builder.92.";

		/// <summary>
		/// Null until the first getHelpFile call. Keys are boxed ints and values are file name
		/// strings.
		/// </summary>
		private static Hashtable mHelpMap;

		/// <summary>
		/// Returns null for any key not in the table, since the Hashtable indexer yields null for a
		/// missing key.
		/// </summary>
		public static string getHelpFile(int key)
		{
			if(mHelpMap == null)
			{
				createHelpMap();
			}

			return (string)mHelpMap[key];
		}

		/// <summary>
		/// Page numbers do not follow ID order. IDD_GB_TEMPLATE_MANAGER gets 29, while the lower
		/// IDs IDD_GB_FIELD_PROPS and IDD_GB_TEXT_PROPS get 32 and 33. Adding a key a second time
		/// would make Hashtable.Add throw.
		/// </summary>
		private static void createHelpMap()
		{
			mHelpMap = new Hashtable();
			mHelpMap.Add(0x00001, HELP_FILE_PREFIX + "1.html");
			mHelpMap.Add(IDD_GB_GUIDE_LAYOUT, HELP_FILE_PREFIX + "16.html");
			mHelpMap.Add(IDD_GB_GUIDE_PROPERTIES, HELP_FILE_PREFIX + "18.html");
			mHelpMap.Add(IDD_GB_PANEL_LAYOUT, HELP_FILE_PREFIX + "21.html");
			mHelpMap.Add(IDD_GB_PANEL_PROPERTIES, HELP_FILE_PREFIX + "23.html");
			mHelpMap.Add(IDD_GB_DISPLAY_PROPS, HELP_FILE_PREFIX + "24.html");
			mHelpMap.Add(IDD_GB_QUESTION_PROPS, HELP_FILE_PREFIX + "25.html");
			mHelpMap.Add(IDD_GB_TEMPLATE_MANAGER, HELP_FILE_PREFIX + "29.html");
			mHelpMap.Add(IDD_GB_FIELD_PROPS, HELP_FILE_PREFIX + "32.html");
			mHelpMap.Add(IDD_GB_TEXT_PROPS, HELP_FILE_PREFIX + "33.html");
			mHelpMap.Add(IDD_GB_STYLE_GUIDE, HELP_FILE_PREFIX + "38.html");
			mHelpMap.Add(IDD_GB_STYLE_PANEL, HELP_FILE_PREFIX + "39.html");
			mHelpMap.Add(IDD_GB_STYLE_FIELD, HELP_FILE_PREFIX + "40.html");
			mHelpMap.Add(IDD_GB_STYLE_BUTTONS, HELP_FILE_PREFIX + "41.html");
			mHelpMap.Add(IDD_GB_STYLE_NAVIGATION, HELP_FILE_PREFIX + "42.html");
			mHelpMap.Add(IDD_GB_PREVIEW, HELP_FILE_PREFIX + "43.html");
		}
	}
}
