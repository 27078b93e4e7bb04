/*
 * Holds the entries Parse read and the lines it could not read.
 */
using System.Collections.Generic;

namespace GcsX.Utils;

public sealed record ParameterScriptResult(
    IReadOnlyList<ParameterScriptEntry> Entries,
    IReadOnlyList<ParameterScriptProblem> Problems);
