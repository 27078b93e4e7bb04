namespace GcsX.Utils;

/// <summary>해석하지 못한 줄 — v4-10</summary>
public readonly record struct ParameterScriptProblem(int LineNumber, string RawLine, string Reason);
