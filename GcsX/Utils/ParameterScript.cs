using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GcsX.Utils;

/// <summary>
/// 파라미터 스크립트 읽기 — v4-10.
///
/// 이 파서는 입력 칸에 붙이는 보조 기능이다. 값을 만들 뿐 FC에 쓰지 않는다.
/// <para/>
/// 한 줄에 이름과 값을 적는다. 공백·쉼표·<c>=</c>는 같은 뜻의 구분자다.
/// <code>
///   IMAX 4400
///   LOIT_LAT_MAX = 1500
///   KT_I / D 0.32 / 0.075     → KT_I = 0.32, KT_D = 0.075
///   KT_I /D 0.32 /0.075       → 같은 뜻
/// </code>
/// 이름 뒤의 <c>/접미사</c>는 이름의 마지막 <c>_</c> 뒤만 바꾼 둘째 파라미터다.
/// 둘째 값이 없으면 문제로 보인다.
/// 값 뒤에 남은 글은 주석으로 보고, 그 안의 "이름 : 값" 쌍을 따로 읽는다.
/// 빈 줄과 <c>#</c>·<c>//</c>로 시작하는 줄은 건너뛴다.
/// </summary>
public static class ParameterScript
{
    // ArduPilot 이름은 영문자·숫자·언더스코어, 16자 이내.
    private static readonly Regex NamePattern =
        new(@"^[A-Za-z][A-Za-z0-9_]{0,15}$", RegexOptions.Compiled);

    // 주석에서 "이름 : 값"을 읽는다. 구분자는 = 또는 : 이며 생략해도 된다.
    // 값에는 음수를 허용한다.
    // 이름 길이 ≥3: 한 글자/두 글자 토큰이 주석 속 일반 단어에 걸려 위양성을 만들기 때문.
    private static readonly Regex CommentPair =
        new(@"(?<name>[A-Za-z][A-Za-z0-9_]{2,15})\s*[=:]?\s*(?<value>-?\d+(?:\.\d+)?)",
            RegexOptions.Compiled);

    // 쉼표·공백·= 은 같은 뜻의 구분자다.
    private static readonly Regex Separators =
        new(@"[\s,=]+", RegexOptions.Compiled);

    public static ParameterScriptResult Parse(string? text)
    {
        var entries = new List<ParameterScriptEntry>();
        var problems = new List<ParameterScriptProblem>();

        // Null or blank text returns an empty result with no problems.
        if (string.IsNullOrWhiteSpace(text)) return new(entries, problems);

        // CRLF and lone CR are made into LF first, so every break counts once toward line numbers.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            // Line numbers are 1-based. Problems keep the untrimmed line.
            var lineNo = i + 1;
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // The check runs after Trim, so indented comment lines are skipped too.
            if (line.StartsWith("#", StringComparison.Ordinal) ||
                line.StartsWith("//", StringComparison.Ordinal)) continue;

            ParseLine(line, raw, lineNo, entries, problems);
        }
        return new(entries, problems);
    }

    private static void ParseLine(
        string line, string raw, int lineNo,
        List<ParameterScriptEntry> entries, List<ParameterScriptProblem> problems)
    {
        var tokens = Separators.Split(line);
        var i = 0;
        while (i < tokens.Length && tokens[i].Length == 0) i++;
        if (i >= tokens.Length) return;

        var name = tokens[i];
        if (!NamePattern.IsMatch(name))
        {
            problems.Add(new(lineNo, raw, $"「{Truncate(name)}」 은(는) 파라미터 이름 형식이 아닙니다."));
            return;
        }
        // Lowercase is allowed in the script, but every entry name is upper-cased.
        name = name.ToUpperInvariant();
        i++;

        // 이름 뒤에 오는 / 은 둘째 파라미터의 접미사를 연다.
        string? sibling = null;
        // Case "KT_I / D": the slash is not a separator, so a lone slash is its own token.
        if (i + 1 < tokens.Length && tokens[i] == "/" && NamePattern.IsMatch(tokens[i + 1]))
        {
            sibling = ReplaceLastSegment(name, tokens[i + 1].ToUpperInvariant());
            i += 2;
        }
        else if (i < tokens.Length
              && tokens[i].StartsWith("/", StringComparison.Ordinal)
              && tokens[i].Length > 1)
        {
            // Case "KT_I /D": the suffix must look like a name, so "/0.32" is not taken as one.
            var suffix = tokens[i][1..];
            if (NamePattern.IsMatch(suffix))
            {
                sibling = ReplaceLastSegment(name, suffix.ToUpperInvariant());
                i++;
            }
        }

        var valueAt = -1;
        // The first numeric token after the name is the value. Words before it are skipped without
        // a problem.
        for (var j = i; j < tokens.Length; j++)
        {
            if (TryParseValue(tokens[j], out _))
            {
                valueAt = j;
                break;
            }
        }
        if (valueAt < 0)
        {
            problems.Add(new(lineNo, raw, $"{name} 에 값이 없습니다."));
            return;
        }

        TryParseValue(tokens[valueAt], out var value);
        entries.Add(new(name, value, lineNo, raw, ParameterScriptSource.Line));
        var next = valueAt + 1;

        if (sibling is not null)
        {
            var siblingValue = value;
            var k = next;
            // A lone "/" between values is consumed. A second value may also follow with no slash.
            if (k < tokens.Length && tokens[k] == "/")
            {
                k++;
            }
            else if (k < tokens.Length
                  && tokens[k].StartsWith("/", StringComparison.Ordinal)
                  && TryParseValue(tokens[k][1..], out var attached))
            {
                siblingValue = attached;
                entries.Add(new(sibling, siblingValue, lineNo, raw, ParameterScriptSource.Line));
                ScanComment(tokens, k + 1, raw, lineNo, entries);
                return;
            }

            if (k < tokens.Length && TryParseValue(tokens[k], out var second))
            {
                siblingValue = second;
                next = k + 1;
            }
            else
            {
                // The first value stays in entries even though the sibling gets a problem.
                problems.Add(new(lineNo, raw,
                    $"{sibling} 의 값이 없습니다. 「{name} / {LastSegment(sibling)}  값 / 값」 형식으로 적어 주십시오."));
                ScanComment(tokens, next, raw, lineNo, entries);
                return;
            }
            entries.Add(new(sibling, siblingValue, lineNo, raw, ParameterScriptSource.Line));
        }

        ScanComment(tokens, next, raw, lineNo, entries);
    }

    /// <summary>
    /// 주석에 숨어 있는 "이름 : 값" — v4-10.
    /// 값 뒤에 남은 토큰을 이어 붙여 <see cref="CommentPair"/>로 훑고,
    /// 이름 형식과 값이 맞는 쌍을 <see cref="ParameterScriptSource.Comment"/>로 더한다.
    /// </summary>
    private static void ScanComment(
        string[] tokens, int from, string raw, int lineNo,
        List<ParameterScriptEntry> entries)
    {
        if (from >= tokens.Length) return;

        // "=" and "," were removed by the split, but ":" survives, so "IMAX:4400" stays one token.
        var comment = string.Join(' ', tokens, from, tokens.Length - from);
        if (comment.Length == 0) return;

        foreach (Match m in CommentPair.Matches(comment))
        {
            var name = m.Groups["name"].Value.ToUpperInvariant();
            if (!NamePattern.IsMatch(name)) continue;
            if (!TryParseValue(m.Groups["value"].Value, out var value)) continue;

            // Names are not de-duplicated. A name on the line and again in the comment gives two
            // entries.
            entries.Add(new(name, value, lineNo, raw, ParameterScriptSource.Comment));
        }
    }

    /// <summary>
    /// 숫자 토큰 하나를 float로 읽는다.
    /// <see cref="NumberStyles.Float"/> + Invariant: 지수 표기·음수를 허용하고 문화권과 무관하게 읽는다.
    /// NaN·무한대는 거절한다.
    /// </summary>
    private static bool TryParseValue(string token, out float value)
    {
        value = 0f;
        if (string.IsNullOrEmpty(token)) return false;
        // An overflowing token like "1e40" parses as infinity and is rejected here.
        return float.TryParse(token, NumberStyles.Float,
                              CultureInfo.InvariantCulture, out value)
            && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>이름의 마지막 세그먼트만 suffix로 바꾼다. KT_I + D → KT_D</summary>
    private static string ReplaceLastSegment(string name, string suffix)
    {
        var cut = name.LastIndexOf('_');
        // A name without "_" gets one: IMAX + D gives IMAX_D.
        return cut >= 0 ? name[..(cut + 1)] + suffix : name + "_" + suffix;
    }

    /// <summary>이름의 마지막 세그먼트만 돌려준다. KT_D → D</summary>
    private static string LastSegment(string name)
    {
        var cut = name.LastIndexOf('_');
        return cut >= 0 ? name[(cut + 1)..] : name;
    }

    private static string Truncate(string s) => s.Length <= 24 ? s : s[..24] + "…";
}
