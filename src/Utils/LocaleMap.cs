/*
 * Maps a requested locale string to one entry of a fixed list of supported locales, and turns
 * locale strings into CultureInfo objects. The locales property builds the list on first use.
 * getLocale falls back from an exact match to a region match, then a language match, then en_US.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Adobe.Flash.Container.Utils
{
	internal class LocaleMap
	{
		public const string DEFAULT_LOCALE = "en_US";

		private static ArrayList mLocaleMap;

		public static ArrayList locales
		{
			get 
			{
				if(mLocaleMap == null)
				{
					createLocaleMap();
				}
				return mLocaleMap;
			}
		}

		/// <summary>
		/// Turns an underscore form such as pt_BR into pt-BR. Any exception, including one from a
		/// null locale, yields null.
		/// </summary>
		public static CultureInfo getCulture(string locale)
		{
			try
			{
				return new CultureInfo(locale.Replace("_", "-"));
			}
			catch
			{
				return null;
			}
		}

		public static string getLocale(string key)
		{
			// Keys shorter than two characters cannot supply a language or region part.
			if(key == null || key.Length < 2)
			{
				return DEFAULT_LOCALE;
			}

			// see if a direct match
			int index = locales.IndexOf(key);
			if(index >= 0)
			{
				return (string) locales[index];
			}
	
			string partA;
			string partB;
	
			// The last two characters are taken as the region, so "zh-TW" returns zh_TW here. The
			// region check runs before the language check, so "es_BR" returns pt_BR.
			partB = key.Substring(key.Length - 2);
			foreach (string thisLocale in locales)
			{
				if(thisLocale.EndsWith(partB.ToUpper()))
				{
					return thisLocale;
				}
			}
	
			// The first two characters are taken as the language and the first list entry wins, so
			// "zh" gives zh_CN and "fr_CA" gives fr_FR.
			partA = key.Substring(0, 2);
			foreach (string thisLocale in locales)
			{
				if(thisLocale.StartsWith(partA.ToLower()))
				{
					return thisLocale;
				}
			}

			return DEFAULT_LOCALE;
		}

		private static void createLocaleMap()
		{
			mLocaleMap = new ArrayList();
			mLocaleMap.Add(DEFAULT_LOCALE);
			mLocaleMap.Add("da_DK");
			mLocaleMap.Add("de_DE");
			mLocaleMap.Add("es_ES");
			mLocaleMap.Add("fi_FI");
			mLocaleMap.Add("fr_FR");
			mLocaleMap.Add("it_IT");
			mLocaleMap.Add("ja_JP");
			mLocaleMap.Add("ko_KR");
			mLocaleMap.Add("nb_NO");
			mLocaleMap.Add("nl_NL");
			mLocaleMap.Add("pt_BR");
			mLocaleMap.Add("sv_SE");
			mLocaleMap.Add("zh_CN");
			mLocaleMap.Add("zh_TW");
		}
	}
}
