// Stands in for the SyntaxEditor library's SemanticDefaultParser, the base of a language's
// semantic parser; the Document calls these members after every change.
namespace ActiproSoftware.SyntaxEditor {
	public class SemanticDefaultParser {
		public virtual AutomaticOutliningSupportType AutomaticOutliningSupportType {
			get { return AutomaticOutliningSupportType.None; }
		}

		public virtual void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction) {
		}

		public virtual void PreParse(Document document, DocumentModification modification) {
		}

		public virtual void PostParse(Document document, DocumentModification modification) {
		}

		public virtual void SetOutliningNodeCollapsedText(OutliningNode node) {
		}
	}
}
