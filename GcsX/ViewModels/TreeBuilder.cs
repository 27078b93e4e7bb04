/*
 * Turns a flat list of name/value parameters into a tree by splitting the names on underscores.
 * BuildTree wraps each pair with its full name as the unparsed suffix. BuildSubTree then groups by
 * the text before the first underscore, makes a leaf for a group of one and a folder for larger
 * groups, strips the prefix and recurses on what is left. Leaves keep the original key in
 * FullPath, while folders get a path rebuilt from the prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GcsX.ViewModels
{
    public class TreeBuilder
    {
        /// <summary>
        /// Output node: a parameter leaf carries Value and the original key, while a folder has
        /// IsParameter false and holds its items in Children.
        /// </summary>
        public class TempNode
        {
            public string Name { get; set; } = "";
            public string FullPath { get; set; } = "";
            public bool IsParameter { get; set; }
            public float Value { get; set; }
            public List<TempNode> Children { get; } = new List<TempNode>();
        }

        /// <summary>
        /// Working record: FullName never changes, and Suffix is the part of the name not yet
        /// turned into tree levels.
        /// </summary>
        private class ParamInfo
        {
            public string FullName { get; set; } = "";
            public string Suffix { get; set; } = "";
            public float Value { get; set; }
        }

        public static List<TempNode> BuildTree(IEnumerable<KeyValuePair<string, float>> parameters)
        {
            var localParams = parameters.Select(p => new ParamInfo
            {
                FullName = p.Key,
                Suffix = p.Key,
                Value = p.Value
            }).ToList();

            return BuildSubTree(localParams);
        }

        private static List<TempNode> BuildSubTree(List<ParamInfo> items, string parentPrefix = "")
        {
            var result = new List<TempNode>();
            // Empty input at any depth gives an empty list; a null parameters argument already
            // fails in the LINQ Select call.
            if (items.Count == 0) return result;

            // 1. 최상위 계층(Prefix) 그룹화 (대소문자 무시)
            var grouped = new Dictionary<string, List<ParamInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                int idx = item.Suffix.IndexOf('_');
                string prefix = idx == -1 ? item.Suffix : item.Suffix.Substring(0, idx);

                // Grouping ignores case, so BATT_X and batt_Y share one group keyed by whichever
                // casing came first, and that casing becomes the folder name.
                if (!grouped.TryGetValue(prefix, out var list))
                {
                    list = new List<ParamInfo>();
                    grouped[prefix] = list;
                }
                list.Add(item);
            }

            // 2. 그룹명으로 이름순 정렬하여 노드 생성
            foreach (var kvp in grouped.OrderBy(g => g.Key))
            {
                string prefix = kvp.Key;
                var group = kvp.Value;

                // Example: BATT_MONITOR, BATT_CAPACITY and BATT2_MONITOR give a leaf named
                // BATT2_MONITOR and a folder BATT that holds the leaves CAPACITY and MONITOR.
                if (group.Count == 1)
                {
                    // 그룹에 하나뿐인 파라미터는 남은 이름 전체로 평면 노드가 된다 (예: CS_GAMMA)
                    var item = group[0];
                    result.Add(new TempNode
                    {
                        Name = item.Suffix,
                        FullPath = item.FullName,
                        IsParameter = true,
                        Value = item.Value
                    });
                }
                else
                {
                    // 폴더 또는 합쳐진 파라미터 노드
                    string currentPath = string.IsNullOrEmpty(parentPrefix) ? prefix : $"{parentPrefix}_{prefix}";
                    var node = new TempNode
                    {
                        Name = prefix,
                        FullPath = currentPath,
                        IsParameter = false
                    };

                    var subItems = new List<ParamInfo>();
                    foreach (var item in group)
                    {
                        string remainingSuffix = item.Suffix;
                        if (remainingSuffix.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
                        {
                            remainingSuffix = remainingSuffix.Substring(prefix.Length + 1);
                        }
                        else if (remainingSuffix.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            remainingSuffix = "";
                        }

                        // The remainder is empty when the name equals the folder prefix or ends
                        // right after its underscore. So FOO next to FOO_BAR becomes a leaf named
                        // FOO inside folder FOO, listed before the recursive children.
                        if (string.IsNullOrEmpty(remainingSuffix))
                        {
                            node.Children.Add(new TempNode
                            {
                                Name = prefix,
                                FullPath = item.FullName,
                                IsParameter = true,
                                Value = item.Value
                            });
                        }
                        else
                        {
                            subItems.Add(new ParamInfo
                            {
                                FullName = item.FullName,
                                Suffix = remainingSuffix,
                                Value = item.Value
                            });
                        }
                    }

                    if (subItems.Count > 0)
                    {
                        // Each remainder is shorter by at least the removed underscore, so the
                        // recursion always ends.
                        var childNodes = BuildSubTree(subItems, currentPath);
                        node.Children.AddRange(childNodes);
                    }

                    result.Add(node);
                }
            }

            return result;
        }
    }
}
