// Stands in for the SyntaxEditor library's FindReplaceOptions: the settings a find or replace uses.
namespace ActiproSoftware.SyntaxEditor {
	public class FindReplaceOptions {
	}
}
