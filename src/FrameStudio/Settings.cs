/*
 * Settings is a positional record, so its three values are fixed at construction and compared by
 * value. Request is the JSON body of a plugin call, read from its camelCase names.
 */
namespace FrameStudio;

sealed record Settings(string Token, string Ffmpeg, string OutputDirectory);
sealed record Request(int Width, int Height, string StudioName, string Aspect, int Fps, string Owner, string? Code);
