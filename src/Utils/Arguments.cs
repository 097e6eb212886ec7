namespace Adobe.Flash.Container.Utils {
	using System.Collections.Specialized;

	/// <summary>
	/// The command line by switch name: "-name value", "--name value", "-name=value" and
	/// "-name:value". A switch with no value reads "true"; an absent switch reads null. A value
	/// that starts with "/" is a value (a path), not a switch.
	/// </summary>
	public class Arguments {
		private StringDictionary m_Parameters = new StringDictionary();

		public Arguments(string[] args) {
			for(int i = 0; i < args.Length; i++) {
				if(!IsSwitch(args[i])) {
					continue;
				}
				string name = args[i].TrimStart('-');
				string value = "true";
				int split = name.IndexOfAny(new char[] {'=', ':'});
				if(split > 0) {
					value = name.Substring(split + 1);
					name = name.Substring(0, split);
				} else if(i + 1 < args.Length && !IsSwitch(args[i + 1])) {
					value = args[++i];
				}
				m_Parameters[name] = value;
			}
		}

		private static bool IsSwitch(string arg) {
			return arg.StartsWith("-") && arg.Length > 1;
		}

		public string this[string name] {
			get { return m_Parameters[name]; }
		}
	}
}
