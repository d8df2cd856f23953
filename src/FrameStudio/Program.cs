/*
 * Settings is a positional record, so its three values are fixed at construction and compared by
 * value.
 */
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Collections.Concurrent;

namespace FrameStudio;

sealed record Settings(string Token, string Ffmpeg, string OutputDirectory);
