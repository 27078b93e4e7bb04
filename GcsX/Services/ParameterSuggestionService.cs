using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Avalonia.Platform;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// "상황 → 권장 매개변수" 규칙 목록을 해석하는 리졸버.
/// 규칙은 한 번만 파싱해 들고 있고, Evaluate는 원래 규칙 순서를 유지하되
/// 이미 권장값과 일치하는 항목은 제거한 결과만 돌려준다. 각 항목에는
/// 되돌림에 필요한 현재 값도 함께 담긴다.
/// </summary>
public sealed class ParameterSuggestionService
{
    private readonly IReadOnlyList<Rule> _rules;

    public ParameterSuggestionService()
        : this(AssetLoader.Open(new Uri("avares://GcsX/Assets/parameter_suggestions.xml")))
    {
    }

    public ParameterSuggestionService(Stream xml)
    {
        // This constructor disposes the stream, so the caller must not use it afterwards.
        using (xml)
        {
            XDocument document = XDocument.Load(xml);
            // A missing root gives an empty rule list, but a malformed rule throws, so one bad
            // rule makes the whole file fail to load.
            _rules = document.Root?.Elements("rule").Select(ParseRule).ToArray()
                ?? Array.Empty<Rule>();
        }
    }

    /// <summary>
    /// 호출부가 컨텍스트 키별 활성 여부를 넘긴다 — 이 서비스는 상태를 읽어오지 않는다.
    /// 규칙이 대상으로 하는 매개변수 중 하나라도 parameters에 없으면 그 규칙은
    /// 건너뛴다. 이미 권장값과 일치하는 항목은 제외하고, 남는 항목이 없는 규칙은
    /// 결과에 넣지 않는다.
    /// </summary>
    public IReadOnlyList<ParameterSuggestion> Evaluate(
        IReadOnlyDictionary<string, bool> contexts,
        IReadOnlyDictionary<string, float> parameters)
    {
        var suggestions = new List<ParameterSuggestion>();
        foreach (Rule rule in _rules)
        {
            // A context missing from the dictionary counts as not matching, so a rule that expects
            // false is skipped too.
            if (!contexts.TryGetValue(rule.ContextKey, out bool active) || active != rule.ContextValue)
            {
                continue;
            }

            if (rule.Requirements.Any(r => !parameters.ContainsKey(r.Parameter)))
            {
                continue;
            }

            ParameterSuggestionFix[] fixes = rule.Requirements
                .Where(r => Math.Abs(parameters[r.Parameter] - r.Value) > 0.0001f)
                .Select(r => new ParameterSuggestionFix(
                    r.Parameter, parameters[r.Parameter], r.Value, r.Label))
                .ToArray();
            if (fixes.Length > 0)
            {
                suggestions.Add(new ParameterSuggestion(
                    rule.Id, rule.Title, rule.Explanation, fixes));
            }
        }
        return suggestions;
    }

    private static Rule ParseRule(XElement element)
    {
        XElement when = element.Element("when")
            ?? throw new InvalidDataException("A parameter suggestion rule is missing <when>.");
        XElement? requirements = element.Element("requirements");
        Requirement[] parameters = requirements?.Elements("parameter").Select(p => new Requirement(
            Required(p, "name"),
            float.Parse(Required(p, "value"), CultureInfo.InvariantCulture),
            (string?)p.Attribute("label") ?? Required(p, "value")))
            .ToArray() ?? Array.Empty<Requirement>();
        if (parameters.Length == 0)
        {
            throw new InvalidDataException("A parameter suggestion rule has no requirements.");
        }
        return new Rule(
            Required(element, "id"),
            Required(element, "title"),
            (string?)element.Element("explanation") ?? string.Empty,
            Required(when, "context"),
            bool.Parse(Required(when, "equals")),
            parameters);
    }

    private static string Required(XElement element, string attribute)
        => (string?)element.Attribute(attribute)
           ?? throw new InvalidDataException($"<{element.Name}> is missing '{attribute}'.");

    private sealed record Rule(string Id, string Title, string Explanation,
        string ContextKey, bool ContextValue, IReadOnlyList<Requirement> Requirements);

    private sealed record Requirement(string Parameter, float Value, string Label);
}
