using System;
using System.Text.RegularExpressions;

namespace GcsX.Utils;

/// <summary>
/// 파라미터 검색 필터 — 순수 함수 모음.
///
/// 쉼표(<c>,</c>)는 검색어의 일부가 아니라 <b>항목 나눔</b>이다.
/// 항목 중 하나라도 맞으면 일치로 본다. 항목에 <c>*</c>나 <c>?</c>가 있으면 와일드카드로 비교한다.
/// </summary>
public static class ParameterSearchFilter
{
    /// <summary>
    /// 마지막으로 만든 와일드카드 정규식 하나를 기억한다. 키 입력마다 정규식을 새로 만들지 않기 위함이다.
    /// 필드 하나를 통째로 바꾸므로 여러 스레드에서 읽어도 결과는 같다.
    /// </summary>
    private static WildcardCache? _wildcardCache;

    /// <summary>
    /// 이 텍스트가 검색어에 맞는지 판정한다.
    /// <c>pattern</c>이 null이거나 비어 있으면 항상 <c>true</c>.
    /// <c>pattern</c>에 <c>,</c>가 없으면 검색어 하나로 비교한다.
    /// 쉼표가 있으면 각 항목을 OR로 비교하고, 항목이 모두 비어 있으면 <c>true</c>다.
    /// 비교는 대소문자를 구분하지 않는 부분 문자열 검사다.
    /// </summary>
    public static bool IsMatch(string text, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return true;

        // A whitespace-only pattern trims to an empty term, which matches everything.
        if (pattern.IndexOf(',') < 0)
            return IsTermMatch(text, pattern.Trim());

        var orPass = false;
        foreach (var raw in pattern.Split(','))
        {
            var term = raw.Trim();
            // Empty items from "IMAX," or ", ," are skipped, so "IMAX," filters like "IMAX".
            if (term.Length == 0) continue;

            orPass = true;
            if (IsTermMatch(text, term)) return true;
        }

        // 항목이 모두 비어 있으면 필터가 없는 것과 같다.
        return !orPass;
    }

    private static bool IsTermMatch(string text, string term)
    {
        if (term.Length == 0) return true;

        if (term.Contains('*') || term.Contains('?'))
        {
            // The field is read once into a local, so the term and regex checked here always
            // belong together.
            var cache = _wildcardCache;
            if (cache is null || cache.Term != term)
            {
                cache = new WildcardCache(term, BuildWildcardRegex(term));
                _wildcardCache = cache;
            }
            var regex = cache.Regex;
            return regex is null
                ? text.Contains(term, StringComparison.OrdinalIgnoreCase)
                : regex.IsMatch(text);
        }

        return text.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 와일드카드 항목용 정규식. <c>Regex.Escape</c>로 특수문자를 막고, <c>*</c> → <c>.*</c>, <c>?</c> → <c>.</c>로 바꾼다.
    /// 만들지 못하면 null — 그때는 대소문자를 무시한 부분 문자열 검사로 돌아간다.
    /// </summary>
    private static Regex? BuildWildcardRegex(string term)
    {
        // The regex is not anchored, so "IM?X" also matches inside longer names, as the substring
        // path does.
        var pattern = Regex.Escape(term)
            .Replace("\\*", ".*")
            .Replace("\\?", ".");
        try
        {
            // IgnoreCase keeps the same case rule as the substring path.
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch
        {
            // Null makes the caller compare the literal term, "*" and "?" included.
            return null;
        }
    }

    private sealed record WildcardCache(string Term, Regex? Regex);
}
