/*
 * Holds one video frame's timestamp, dimensions and BGRA pixel bytes.
 */
namespace NewAssistant;

internal sealed record VideoFrame(long Milliseconds, int Width, int Height, byte[] Bgra);
