namespace TKHashTool.ApplicationConfiguration {
	/// <summary>
	/// Which files a scan hashes; stored as a byte in the settings block and in scan reports.
	/// </summary>
	public enum HashExploreMethod : byte {
		ByUsingEverything,
		ByUsingFixedPaths,
		ByUsingDataIni
	}
}
