// Stands in for the SyntaxEditor library's outlining: OutliningNode, OutliningNodeAction,
// AutomaticOutliningSupportType and the document's outlining tree.
using System;
using System.Collections;

namespace ActiproSoftware.SyntaxEditor {
	public enum AutomaticOutliningSupportType {
		None,
		TokenParsing
	}

	public enum OutliningNodeAction {
		None,
		Start,
		End
	}

	/// <summary>
	/// One region from a start token to its end token; the root has no key and spans the document.
	/// </summary>
	public class OutliningNode {
		private Document document;
		private string key;
		private int startOffset, endOffset;
		private OutliningNode parent;
		private ArrayList nodes = new ArrayList();
		private string collapsedText = "...";
		private bool collapsed;

		internal OutliningNode(Document document, string key, int startOffset, OutliningNode parent) {
			this.document = document;
			this.key = key;
			this.startOffset = startOffset;
			this.endOffset = document.Text.Length;
			this.parent = parent;
		}

		public Document Document { get { return document; } }
		public string Key { get { return key; } }
		public int StartOffset { get { return startOffset; } }
		public int EndOffset { get { return endOffset; } }
		public OutliningNode Parent { get { return parent; } }
		public IList Nodes { get { return ArrayList.ReadOnly(nodes); } }

		public string CollapsedText {
			get { return collapsedText; }
			set { collapsedText = value; }
		}

		public bool Collapsed {
			get { return collapsed; }
			set { collapsed = value; }
		}

		/// <summary>
		/// Collapses every node below this one whose key is the given key.
		/// </summary>
		public void CollapseDescendants(string key) {
			foreach (OutliningNode node in nodes) {
				if (node.key == key) {
					node.collapsed = true;
				}
				node.CollapseDescendants(key);
			}
		}

		internal OutliningNode AddNode(string key, int startOffset) {
			OutliningNode node = new OutliningNode(document, key, startOffset, this);
			nodes.Add(node);
			return node;
		}

		internal void SetEnd(int offset) {
			endOffset = offset;
		}

		internal void SetCollapsedText(SemanticDefaultParser parser) {
			foreach (OutliningNode node in nodes) {
				parser.SetOutliningNodeCollapsedText(node);
				node.SetCollapsedText(parser);
			}
		}
	}

	public class DocumentOutlining {
		private OutliningNode rootNode;

		public OutliningNode RootNode {
			get { return rootNode; }
			internal set { rootNode = value; }
		}

		/// <summary>
		/// Asks the parser about each token; an end closes the innermost open node with its key,
		/// and an end with no such node is ignored.
		/// </summary>
		internal void Build(Document document, SemanticDefaultParser parser) {
			OutliningNode current = rootNode;
			TokenStream stream = document.GetTokenStream(0);

			while (!stream.IsPastEnd) {
				string key = null;
				OutliningNodeAction action = OutliningNodeAction.None;
				parser.GetTokenOutliningAction(stream, ref key, ref action);
				Token token = stream.Read();

				if (action == OutliningNodeAction.Start) {
					current = current.AddNode(key, token.StartOffset);
				} else if (action == OutliningNodeAction.End) {
					OutliningNode open = current;
					while (open != rootNode && open.Key != key) {
						open = open.Parent;
					}
					if (open != rootNode) {
						open.SetEnd(token.EndOffset);
						current = open.Parent;
					}
				}
			}
		}
	}
}
