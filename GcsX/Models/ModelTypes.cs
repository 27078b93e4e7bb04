/*
 * Holds a metadata language choice, overwrite prompt answers, and Us16, an inline buffer of
 * sixteen ushorts.
 */
using System.Runtime.CompilerServices;

namespace GcsX.Models;

public enum MetadataLanguage { English, Korean }

public enum OverwriteResult { Overwrite, OverwriteAll, Skip, SkipAll }

[InlineArray(16)]
public struct Us16
{
    private ushort _element0;
}
