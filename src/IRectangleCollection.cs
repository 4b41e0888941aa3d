/*
 * A collection of rectangles that can be enumerated and tested for overlap with another rectangle.
 */
using System.Drawing;
using System.Collections;

internal interface IRectangleCollection : IEnumerable
{
    void Add(Rectangle Rectangle);
    void Clear();
    bool IntersectsWith(Rectangle Rectangle);
    int Count { get; }
}
