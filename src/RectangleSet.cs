/// <summary>
/// Keeps screen rectangles in one list, where each added rectangle is skipped if an earlier entry
/// holds it, widened into the first entry it overlaps, or else appended. Counting, listing,
/// clearing and overlap tests all read that same list.
/// </summary>
internal class RectangleSet : IRectangleCollection, System.Collections.IEnumerable {
    private System.Collections.ArrayList rectangles;
    public RectangleSet() {
        rectangles = new System.Collections.ArrayList(1000);
    }
    /// <summary>
    /// Hands back the stored list itself, so a caller sees later adds and clears.
    /// </summary>
    public System.Collections.IEnumerable GetRectangles() {
        return rectangles;
    }
    public void Add(System.Drawing.Rectangle rect) {
        for (int index = 0; index < rectangles.Count; index++) {
            System.Drawing.Rectangle existing = (System.Drawing.Rectangle)rectangles[index];
            if (existing.Contains(rect)) {
                return;
            }
            if (existing.IntersectsWith(rect)) {
                // Entry (0,0,10,10) plus (5,5,10,10) becomes (0,0,15,15), and the widened entry is
                // not checked against later entries.
                rectangles[index] = System.Drawing.Rectangle.Union(existing, rect);
                return;
            }
        }
        rectangles.Add(rect);
    }
    public bool IntersectsWith(System.Drawing.Rectangle Rect) {
        foreach (System.Drawing.Rectangle existing in rectangles) {
            if (existing.IntersectsWith(Rect)) {
                return true;
            }
        }
        return false;
    }
    public void Clear() {
        rectangles.Clear();
    }
    public int Count {
        get {
            return rectangles.Count;
        }
    }
    public System.Collections.IEnumerator GetEnumerator() {
        return rectangles.GetEnumerator();
    }
}
