/*
 * How spreadsheet data is applied: not at all, replace, merge, or add new terms.
 */
namespace I2.Loc
{
	public enum eSpreadsheetUpdateMode
	{
		None,
		Replace,
		Merge,
		AddNewTerms
	}
}
