/*
 * Holds X, Y, Width and Height, and compares by value as a record struct.
 */
namespace Remote.Vnc;

public readonly record struct VncRectangle(int X, int Y, int Width, int Height);
