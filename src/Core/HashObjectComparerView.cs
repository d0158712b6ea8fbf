using System;
using Utilities;

namespace TKHashTool.Core {
	/// <summary>
	/// One issue found by HashObjectComparer, as the comparison list shows it.
	/// </summary>
	public class HashObjectComparerView {
		public HashObjectComparerView(HashObjectValidationTypes validationType, String pathMaster, String pathUser, Byte[] hashMaster, Byte[] hashUser) {
			ValidationType = validationType;
			PathMaster = pathMaster;
			PathUser = pathUser;
			HashMaster = Methods.ByteArrayToString(hashMaster);
			HashUser = Methods.ByteArrayToString(hashUser);
		}

		public HashObjectValidationTypes ValidationType { get; private set; }
		public String PathMaster { get; private set; }
		public String PathUser { get; private set; }
		public String HashMaster { get; private set; }
		public String HashUser { get; private set; }

		/// <summary>
		/// The master's path, or the user's where the master has none.
		/// </summary>
		public String Path {
			get { return PathMaster ?? PathUser; }
		}
	}
}
