/*
 * Kinds of issue that a report comparison can list.
 */
namespace TKHashTool.Core {
	public enum HashObjectValidationTypes {
		HoDuplicateFile,
		HoGenericError,
		HoPathOverride,
		HoHashDifferent,
		HoMissingFile,
		HoExtraFile
	}
}
