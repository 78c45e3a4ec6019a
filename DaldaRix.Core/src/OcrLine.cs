/*
 * One recognized text line with its confidence, position and size.
 */
namespace DaldaRix.Core;

public sealed record OcrLine(string Text, float Confidence, double X, double Y, double Width, double Height);
