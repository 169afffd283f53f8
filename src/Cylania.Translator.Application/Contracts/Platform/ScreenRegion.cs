/*
 * Immutable rectangle with value equality, given by X, Y, Width and Height.
 */
namespace Cylania.Translator.Application.Contracts.Platform;

public readonly record struct ScreenRegion(int X, int Y, int Width, int Height);
